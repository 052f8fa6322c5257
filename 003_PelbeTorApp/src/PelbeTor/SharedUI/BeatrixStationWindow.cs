/*
 * Builds a WPF window that puts local document search, local model questions, numerical peak
 * inspection, image description and plan preparation and execution behind one tabbed form, with
 * all data coming from a host object. Every long action goes through RunAsync, which disables the
 * shared control list and passes the operation a cancellation token. Afterwards RunAsync discards
 * the result if the host's context hash changed while the action ran. PrepareAsync stores a plan
 * whose hash ExecuteAsync checks again before running it once. Ask, Jev and vision actions write
 * JSON traces to a per-user application-data folder that record the baseline and current hashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.SharedUI;

/// <summary>
/// A window that can only be used with a host supplying the spectrum, the context hash, the busy
/// state and plan operations; the window keeps no scientific data of its own beyond the last plan
/// and inspection shown.
/// </summary>
public sealed class BeatrixStationWindow : Window
{
    /// <summary>
    /// Every data read and every calculation goes through this object; the window calls it and
    /// shows what it returns.
    /// </summary>
    private readonly BeatrixStationUiHost host;
    private readonly string language;
    /// <summary>
    /// Holds every input and button registered by Field, ActionButton or an explicit Add. RunAsync
    /// disables all of them during an operation and enables all of them again afterwards. A control
    /// not in this list stays clickable while work runs, which is why the cancel button is kept out
    /// of it.
    /// </summary>
    private readonly List<Control> operationControls = [];
    /// <summary>
    /// Holds the one question shared by search, Ask, Jev and the vision prompt. Editing it clears
    /// the answer, evidence and vision boxes, so an old answer never sits next to a different
    /// question.
    /// </summary>
    private readonly TextBox question = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 4000, MinHeight = 68, MaxHeight = 130, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBox answer = ReadOnlyBox();
    private readonly TextBox evidence = ReadOnlyBox();
    private readonly TextBox planText = ReadOnlyBox();
    private readonly TextBox visionText = ReadOnlyBox();
    private readonly TextBox endpoint = new();
    private readonly TextBox textModel = new();
    private readonly TextBox visionModel = new();
    private readonly TextBox outputRoot = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, MaxHeight = 70 };
    private readonly TextBlock imageLabel = new() { TextWrapping = TextWrapping.Wrap };
    private readonly CheckBox jevEnabled = new();
    private readonly Image imagePreview = new() { Stretch = System.Windows.Media.Stretch.Uniform, MaxHeight = 250 };
    private readonly StationSpectrumPlot spectrumPlot = new() { Height = 230, MinWidth = 300 };
    private readonly DataGrid peaks = new() { IsReadOnly = true, AutoGenerateColumns = true, CanUserAddRows = false, MinHeight = 100, MaxHeight = 190 };
    private readonly ProgressBar progress = new() { Height = 5, IsIndeterminate = true, Visibility = Visibility.Collapsed };
    private readonly Button execute;
    private readonly Button cancel;
    /// <summary>
    /// Working copy of the station settings. ReadSettings copies the text boxes into it before each
    /// operation, so clients built during that operation use edits that have not been saved yet.
    /// </summary>
    private BeatrixStationSettings settings;
    /// <summary>
    /// The last prepared plan. InvalidatePlan sets it to null, and ExecuteAsync runs it only while
    /// its context hash still equals the host's hash.
    /// </summary>
    private BeatrixStationUiPlan? plan;
    private CancellationTokenSource? cancellation;
    private string? imagePath;
    /// <summary>
    /// The context hash taken when the current operation started, or null when the operation does
    /// not ask for context. AskAsync compares it with the plan's hash, and SaveTraceAsync stores it
    /// as the baseline.
    /// </summary>
    private string? operationSourceContext;
    /// <summary>
    /// working blocks a second operation and blocks closing the window; executed stops the current
    /// plan from running a second time.
    /// </summary>
    private bool working, executed;

    /// <summary>
    /// Tabs, action buttons and result boxes are exposed read-only so callers can drive and read
    /// the window; IsWorking reports the same flag RunAsync uses to block reentry.
    /// </summary>
    public TabControl Tabs { get; } = new();
    public Button PrepareButton { get; }
    public Button ExecuteButton => execute;
    public Button InspectButton { get; }
    public Button AskButton { get; }
    public TextBox AnswerBox => answer;
    public TextBox EvidenceBox => evidence;
    public TextBox PlanBox => planText;
    public DataGrid PeakGrid => peaks;
    public bool IsWorking => working;

    /// <summary>
    /// If the saved settings cannot be read, the constructor falls back to in-memory defaults and
    /// keeps the error message for the Settings tab and the status line; the settings file is not
    /// touched. An override is cloned, so edits made in the form never write into the caller's
    /// object.
    /// </summary>
    public BeatrixStationWindow(Window owner, BeatrixStationUiHost host, string language = "es", BeatrixStationSettings? settingsOverride = null)
    {
        this.host = host;
        // Any value other than "en" selects Spanish, and L relies on this by testing only for
        // "es".
        this.language = language == "en" ? "en" : "es";
        string? settingsError = null;
        try
        {
            settings = settingsOverride is null
                ? BeatrixStationSettings.Load()
                : AnalysisRunner.Clone(settingsOverride);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or JsonException)
        {
            settings = new();
            settingsError = error.Message;
        }
        Owner = owner;
        Title = L("Beatrix · estación científica local", "Beatrix · local scientific station");
        Width = 1110; Height = 820; MinWidth = 680; MinHeight = 530;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new("Segoe UI"); FontSize = 13;
        // Brushes come from the owner's resources when they exist there, and fixed colours are
        // used when the lookup does not give a Brush.
        Background = owner.TryFindResource("CanvasBrush") as Brush ?? Brushes.WhiteSmoke;
        Foreground = owner.TryFindResource("InkBrush") as Brush ?? Brushes.Black;
        AutomationProperties.SetAutomationId(this, "BeatrixStationWindow");
        spectrumPlot.Label = L("Intensidad firmada · espectro numérico", "Signed intensity · numerical spectrum");
        // Turning column generation off leaves only the fixed columns below, each bound by
        // property name to the peak items that InspectAsync sets as the grid source.
        peaks.AutoGenerateColumns = false;
        foreach (var column in new[] { ("Index", L("Índice", "Index")), ("Ppm", "δ / ppm"), ("Intensity", L("Intensidad", "Intensity")), ("Prominence", L("Prominencia", "Prominence")), ("Polarity", L("Polaridad", "Polarity")), ("WidthPpm", L("Anchura / ppm", "Width / ppm")), ("EstimatedSnr", "SNR") })
            peaks.Columns.Add(new DataGridTextColumn { Header = column.Item2, Binding = new Binding(column.Item1) });

        // Three rows: the header, the tab control taking the remaining height, and the footer with
        // the progress bar, status text and cancel button.
        var root = new Grid { Margin = new(18) };
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Content = root;
        var header = new StackPanel { Margin = new(0, 0, 0, 12) };
        header.Children.Add(new TextBlock { Text = Title, FontSize = 23, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        header.Children.Add(new TextBlock { Text = L("Fuentes locales · visión de espectros · cálculos trazables", "Local sources · spectrum vision · traceable calculations"), Margin = new(0, 5, 0, 0), TextWrapping = TextWrapping.Wrap });
        root.Children.Add(header);

        Grid.SetRow(Tabs, 1); root.Children.Add(Tabs);

        var chatGrid = new Grid { Margin = new(12) };
        chatGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        chatGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        chatGrid.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        // The default question is only starting text; changing it fires the TextChanged handler
        // set at the end of the constructor.
        question.Text = L("¿Qué comprobaciones documentadas debo revisar antes de interpretar difusión y masas aparentes?", "Which documented checks should I review before interpreting diffusion and apparent masses?");
        AutomationProperties.SetAutomationId(question, "StationQuestion");
        chatGrid.Children.Add(question); operationControls.Add(question);
        var chatButtons = new WrapPanel { Margin = new(0, 8, 0, 8) };
        // Each action is wrapped in RunAsync, so it is disabled while another action runs and is
        // checked against the context hash when it ends.
        AskButton = ActionButton(L("Consultar IA local + RAG", "Ask local AI + RAG"), "StationAsk", () => RunAsync(AskAsync));
        chatButtons.Children.Add(AskButton);
        chatButtons.Children.Add(ActionButton(L("Buscar sólo fuentes", "Search sources only"), "StationSearch", () => RunAsync(SearchAsync)));
        chatButtons.Children.Add(ActionButton(L("Consultar Jev opcional", "Ask optional Jev"), "StationJev", () => RunAsync(AskJevAsync)));
        Grid.SetRow(chatButtons, 1); chatGrid.Children.Add(chatButtons);
        var tabs = new TabControl();
        tabs.Items.Add(Tab(L("Respuesta", "Answer"), answer));
        tabs.Items.Add(Tab(L("Fuentes y huellas", "Sources and hashes"), evidence));
        AutomationProperties.SetAutomationId(answer, "StationAnswer");
        AutomationProperties.SetAutomationId(evidence, "StationEvidence");
        Grid.SetRow(tabs, 2); chatGrid.Children.Add(tabs);
        Tabs.Items.Add(Tab(L("Conversación y fuentes", "Conversation and sources"), chatGrid));

        var visionGrid = new Grid { Margin = new(12) };
        visionGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        visionGrid.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        var visionButtons = new WrapPanel { Margin = new(0, 0, 0, 8) };
        // Inspect works only on the host's numerical data; Attach image calls its handler directly
        // rather than through RunAsync, so it is not checked against the context hash.
        InspectButton = ActionButton(L("Inspeccionar picos del espectro", "Inspect spectrum peaks"), "StationInspectPeaks", () => RunAsync(InspectAsync));
        visionButtons.Children.Add(InspectButton);
        visionButtons.Children.Add(ActionButton(L("Adjuntar imagen…", "Attach image…"), "StationAttachImage", AttachImage));
        // The spectrum variant first renders the current data to a PNG in the trace folder; the
        // image variant needs a file attached beforehand.
        visionButtons.Children.Add(ActionButton(L("Ver espectro con IA local", "View spectrum with local AI"), "StationViewSpectrum", () => RunAsync(ct => DescribeAsync(true, ct))));
        visionButtons.Children.Add(ActionButton(L("Ver imagen adjunta", "View attached image"), "StationViewImage", () => RunAsync(ct => DescribeAsync(false, ct))));
        visionGrid.Children.Add(visionButtons);
        var visionScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var measured = new StackPanel();
        measured.Children.Add(spectrumPlot);
        measured.Children.Add(peaks);
        measured.Children.Add(new TextBlock { Text = L("Los picos se miden sobre los datos numéricos. La descripción de una imagen es una interpretación visual pendiente de contraste; no asigna identidades ni cambia selecciones.", "Peaks are measured from numerical data. An image description is a visual interpretation requiring verification; it does not assign identities or change selections."), TextWrapping = TextWrapping.Wrap, Margin = new(0, 9, 0, 9) });
        measured.Children.Add(imageLabel); measured.Children.Add(imagePreview);
        visionText.MinHeight = 170; measured.Children.Add(visionText);
        visionScroll.Content = measured;
        Grid.SetRow(visionScroll, 1); visionGrid.Children.Add(visionScroll);
        Tabs.Items.Add(Tab(L("Espectro e imágenes", "Spectrum and images"), visionGrid));

        var planGrid = new Grid { Margin = new(12) };
        planGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        planGrid.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        var planControls = new StackPanel();
        planControls.Children.Add(new TextBlock { Text = L("Se ejecuta una instantánea de la configuración actual mediante el motor científico existente. Revise primero referencias, temperatura, regiones y parámetros en la aplicación.", "A snapshot of the current configuration runs through the existing scientific engine. First review standards, temperature, regions and settings in the application."), TextWrapping = TextWrapping.Wrap });
        planControls.Children.Add(Field(L("Carpeta de resultados nuevos", "New results folder"), outputRoot));
        // The default folder sits under the user's Documents. Any edit to this text invalidates a
        // prepared plan through the TextChanged handler below, because the plan was prepared for
        // the old folder.
        outputRoot.Text = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PelbeTor Station Results");
        var planButtons = new WrapPanel { Margin = new(0, 8, 0, 8) };
        PrepareButton = ActionButton(L("Preparar y revisar plan", "Prepare and review plan"), "StationPrepare", () => RunAsync(PrepareAsync));
        execute = ActionButton(L("Ejecutar plan revisado", "Run reviewed plan"), "StationExecute", () => RunAsync(ExecuteAsync));
        // Stays disabled until PrepareAsync produces a plan that can execute; RunAsync's finally
        // block then enables it.
        execute.IsEnabled = false;
        planButtons.Children.Add(PrepareButton); planButtons.Children.Add(execute);
        planControls.Children.Add(planButtons);
        planGrid.Children.Add(planControls);
        AutomationProperties.SetAutomationId(planText, "StationPlan");
        Grid.SetRow(planText, 1); planGrid.Children.Add(planText);
        Tabs.Items.Add(Tab(L("Plan y ejecución", "Plan and execution"), planGrid));

        var settingsGrid = new StackPanel { Margin = new(12) };
        settingsGrid.Children.Add(new TextBlock { Text = L("El servidor de texto y visión se ejecuta en este equipo. La dirección debe ser loopback. La estación no descarga modelos ni habilita servicios externos automáticamente.", "The text and vision server runs on this computer. Its address must be loopback. The station does not automatically download models or enable external services."), TextWrapping = TextWrapping.Wrap });
        // The notice appears only when loading failed, and it shows the original error message
        // under the explanation.
        if (settingsError is not null)
            settingsGrid.Children.Add(new TextBlock { Text = L("No se pudo cargar la configuración anterior. Se conserva su archivo; se usan valores locales en memoria. Guardar configuración reemplazará el archivo explícitamente.\n", "Previous settings could not be loaded. Their file is preserved; local defaults are used in memory. Saving settings explicitly replaces the file.\n") + settingsError!, TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8), Foreground = Brushes.DarkOrange });
        settingsGrid.Children.Add(Field(L("Servidor Ollama local", "Local Ollama server"), endpoint));
        settingsGrid.Children.Add(Field(L("Modelo de texto", "Text model"), textModel));
        settingsGrid.Children.Add(Field(L("Modelo de visión", "Vision model"), visionModel));
        endpoint.Text = settings.LocalEndpoint; textModel.Text = settings.TextModel; visionModel.Text = settings.VisionModel;
        jevEnabled.Content = L("Habilitar Jev por API (opcional)", "Enable Jev through API (optional)");
        jevEnabled.IsChecked = settings.JevEnabled;
        jevEnabled.Margin = new(0, 15, 0, 5);
        operationControls.Add(jevEnabled);
        settingsGrid.Children.Add(jevEnabled);
        settingsGrid.Children.Add(new TextBlock { Text = L("Sólo el botón «Consultar Jev» envía la pregunta y los fragmentos documentales mostrados a TypeSafe. Las imágenes y los espectros numéricos se quedan en local. La clave se lee de la variable de entorno TYPESAFE_API_KEY; no se guarda en este formulario. Su consejo no ejecuta cálculos.", "Only the ‘Ask Jev’ button sends the question and displayed documentary passages to TypeSafe. Images and numerical spectra stay local. The key is read from TYPESAFE_API_KEY; it is not saved in this form. Its advice does not execute calculations."), TextWrapping = TextWrapping.Wrap });
        var settingsButtons = new WrapPanel { Margin = new(0, 12, 0, 0) };
        settingsButtons.Children.Add(ActionButton(L("Guardar configuración", "Save settings"), "StationSaveSettings", SaveSettings));
        // Passing false for requireContext means the host is not asked for a context hash. The
        // context-change check is skipped, so this probe can run with no spectrum or configuration
        // loaded.
        settingsButtons.Children.Add(ActionButton(L("Probar IA local", "Test local AI"), "StationTestLocal", () => RunAsync(TestLocalAsync, false)));
        settingsGrid.Children.Add(settingsButtons);
        Tabs.Items.Add(Tab(L("Configuración", "Settings"), new ScrollViewer { Content = settingsGrid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));

        var footer = new StackPanel { Margin = new(0, 12, 0, 0) };
        footer.Children.Add(progress);
        var statusLine = new DockPanel { Margin = new(0, 7, 0, 0) };
        cancel = new() { Content = L("Cancelar operación", "Cancel operation"), IsEnabled = false, Padding = new(12, 5, 12, 5), Margin = new(12, 0, 0, 0) };
        AutomationProperties.SetAutomationId(cancel, "StationCancel");
        // This handler only signals the token; the running operation stops when it observes the
        // token, and RunAsync's catch then resets the form.
        cancel.Click += (_, _) => cancellation?.Cancel();
        DockPanel.SetDock(cancel, Dock.Right); statusLine.Children.Add(cancel);
        statusLine.Children.Add(status);
        footer.Children.Add(statusLine);
        Grid.SetRow(footer, 2); root.Children.Add(footer);
        status.Text = settingsError is null ? L("Local · Jev sólo por consulta explícita · seleccione una tarea.", "Local · Jev only on explicit request · choose a task.") : L("Configuración anterior conservada; consulte el aviso de Configuración.", "Previous settings preserved; review the notice in Settings.");
        // While an operation runs, closing is refused and cancellation is requested instead. The
        // user has to close the window again once the operation has finished.
        Closing += (_, e) => { if (working) { e.Cancel = true; cancellation?.Cancel(); status.Text = L("Cancelando antes de cerrar…", "Cancelling before closing…"); } };
        Loaded += (_, _) =>
        {
            // Shrinks the window to at most 30 px less than the screen work area in each
            // dimension, so the fixed 1110×820 start size still fits smaller screens.
            Width = Math.Min(Width, SystemParameters.WorkArea.Width - 30);
            Height = Math.Min(Height, SystemParameters.WorkArea.Height - 30);
            RefreshSpectrum();
        };
        // Any edit to the output folder drops the prepared plan, since the plan records its output
        // directory.
        outputRoot.TextChanged += (_, _) => InvalidatePlan();
        // Clears all three result boxes but leaves the plan and the peak grid as they are.
        question.TextChanged += (_, _) =>
        {
            answer.Clear();
            evidence.Clear();
            visionText.Clear();
        };
    }

    /// <summary>
    /// Picks the Spanish or English text by the language fixed in the constructor.
    /// </summary>
    private string L(string es, string en) => language == "es" ? es : en;

    /// <summary>
    /// Shared factory for the wrapping, scrollable, read-only result boxes.
    /// </summary>
    private static TextBox ReadOnlyBox() => new()
    {
        IsReadOnly = true,
        TextWrapping = TextWrapping.Wrap,
        AcceptsReturn = true,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Padding = new(9)
    };

    private static TabItem Tab(string title, object content) => new() { Header = title, Content = content };

    /// <summary>
    /// Besides laying out a label over the input, Field registers the input in operationControls so
    /// it is locked during operations.
    /// </summary>
    private FrameworkElement Field(string title, TextBox input)
    {
        var panel = new StackPanel { Margin = new(0, 10, 0, 0) };
        panel.Children.Add(new TextBlock { Text = title, Margin = new(0, 0, 0, 4) });
        panel.Children.Add(input);
        operationControls.Add(input);
        return panel;
    }

    /// <summary>
    /// Registers the button in operationControls and runs the action on Click; the action itself
    /// decides whether RunAsync wraps it.
    /// </summary>
    private Button ActionButton(string title, string id, Action action)
    {
        var button = new Button { Content = title, Margin = new(0, 0, 8, 6), Padding = new(11, 6, 11, 6) };
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => action();
        operationControls.Add(button);
        return button;
    }

    /// <summary>
    /// Clears the plan, the executed flag and the Execute button together, so the button never
    /// stays enabled for a plan that has been dropped.
    /// </summary>
    private void InvalidatePlan()
    {
        plan = null;
        executed = false;
        execute.IsEnabled = false;
    }

    /// <summary>
    /// Trims the text boxes into settings. RunAsync calls this with save false, so edits take
    /// effect for the operation without being written to disk; only Save settings passes true.
    /// </summary>
    private void ReadSettings(bool save)
    {
        settings.LocalEndpoint = endpoint.Text.Trim();
        settings.TextModel = textModel.Text.Trim();
        settings.VisionModel = visionModel.Text.Trim();
        settings.JevEnabled = jevEnabled.IsChecked == true;
        if (save) settings.Save();
    }

    /// <summary>
    /// A failure to save shows its message in the status line and leaves the in-memory settings
    /// already updated.
    /// </summary>
    private void SaveSettings()
    {
        try { ReadSettings(true); status.Text = L("Configuración local guardada; ninguna consulta externa enviada.", "Local settings saved; no external request sent."); }
        catch (Exception e) { status.Text = e.Message; }
    }

    /// <summary>
    /// Exceptions never leave this method. Cancellation, or a context change, clears the answer and
    /// vision text and drops the plan; any other failure only shows its message. The finally block
    /// always unlocks the controls and disposes the token source, whatever the outcome.
    /// </summary>
    private async void RunAsync(Func<CancellationToken, Task> operation, bool requireContext = true)
    {
        // Returns without a message if an operation is already running here or the host reports it
        // is busy.
        if (working || host.IsBusy()) return;
        string? before = null;
        try
        {
            // Taken before the operation so the comparison after it can detect edits made in the
            // host while it ran.
            if (requireContext) before = host.ContextSha256();
            operationSourceContext = before;
            // Called inside the try, so a failure while reading settings appears in the status
            // line instead of escaping the handler.
            ReadSettings(false);
            working = true; cancellation = new(); foreach (var control in operationControls) control.IsEnabled = false;
            cancel.IsEnabled = true;
            progress.Visibility = Visibility.Visible; status.Text = L("Trabajando en local…", "Working locally…");
            await operation(cancellation.Token);
            // Covers a cancellation requested after the operation returned without throwing, for
            // example an operation that finished synchronously before it checked the token.
            cancellation.Token.ThrowIfCancellationRequested();
            // A changed hash is treated as a cancellation, so the catch below clears the answer
            // and vision text and the plan; the evidence box is kept.
            if (before is not null && host.ContextSha256() != before)
                throw new OperationCanceledException(L("El contexto cambió; vuelva a consultar.", "Context changed; ask again."));
        }
        catch (OperationCanceledException)
        {
            status.Text = L("Operación cancelada o contexto cambiado. Revise cualquier salida retenida.", "Operation cancelled or context changed. Review any retained output.");
            answer.Clear(); visionText.Clear(); InvalidatePlan();
        }
        catch (Exception e) { status.Text = e.Message; }
        finally
        {
            working = false; cancellation?.Dispose(); cancellation = null; foreach (var control in operationControls) control.IsEnabled = true;
            // Overrides the blanket re-enable above: Execute is usable only for an executable plan
            // that has not yet run.
            execute.IsEnabled = plan?.CanExecute == true && !executed;
            cancel.IsEnabled = false;
            progress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Asks for at most 6 fragments and writes them to the evidence box with id, title, text,
    /// source, hash and any warnings. With no hits, the box shows a notice to rephrase instead.
    /// </summary>
    private IReadOnlyList<BeatrixRagHit> Retrieve()
    {
        var hits = BeatrixRag.Search(question.Text, language, 6);
        evidence.Text = hits.Count == 0 ? L("No se ha recuperado evidencia suficiente. Reformule la pregunta.", "Insufficient evidence retrieved. Rephrase the question.") : string.Join("\n\n", hits.Select(hit => $"[{hit.FragmentId}] {hit.Title}\n{hit.Text}\n{hit.Source}\nSHA256 {hit.Sha256}" + (hit.Warnings.Count > 0 ? "\n" + string.Join("\n", hit.Warnings) : "")));
        return hits;
    }

    private Task SearchAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Shows only fragment ids and passage text as the answer; no model or network is involved.
        var hits = Retrieve(); answer.Text = string.Join("\n\n", hits.Select(h => "[" + h.FragmentId + "] " + h.Text));
        status.Text = L("Fuentes locales recuperadas; sin generación ni red.", "Local sources retrieved; no generation or network.");
        return Task.CompletedTask;
    }

    private async Task AskAsync(CancellationToken ct)
    {
        // With no hits, the notice is copied to the answer and status and the model is never
        // called.
        var hits = Retrieve(); if (hits.Count == 0) { answer.Text = evidence.Text; status.Text = evidence.Text; return; }
        using var vision = new BeatrixVisionClient(settings);
        // Parsed as a JSON object so the scientific, numerical and plan sections can be added as
        // extra properties before it is serialized again for the request.
        var context = JsonNode.Parse(BeatrixRag.BuildContext(hits, language))!.AsObject();
        var scientific = host.ScientificContext?.Invoke();
        // Host facts are capped before sending: identity to 300 characters, the first 36 facts,
        // keys to 100 and values to 1200 characters. For example, a 2000-character value is sent
        // as its first 1200 characters.
        if (scientific is not null)
            context["scientificContext"] = JsonSerializer.SerializeToNode(new
            {
                kind = "current_read_only_configuration_data",
                identity = scientific.Identity.Length <= 300 ? scientific.Identity : scientific.Identity[..300],
                fields = scientific.Facts.Take(36).ToDictionary(p => p.Key.Length <= 100 ? p.Key : p.Key[..100], p => p.Value.Length <= 1200 ? p.Value : p.Value[..1200]),
                boundary = "These fields describe the edited configuration, not completed validation or measured results. Missing fields are unknown. No pending-check status may be invented."
            });
        // When a spectrum is loaded, its peak inspection (run with the same argument 24 as
        // InspectAsync) is included with the input hash and warnings.
        var spectrum = host.Spectrum();
        if (spectrum is not null)
        {
            var inspection = BeatrixSpectrumVision.Inspect(spectrum, 24);
            context["numericalContext"] = JsonSerializer.SerializeToNode(new
            {
                kind = "observed_numerical_data", experimentNumber = spectrum.ExperimentNumber, primaryInputSha256 = inspection.Sha256, peaks = inspection.Peaks, warnings = inspection.Warnings,
                boundary = "Read-only peak detection from current signed numerical spectrum; candidate extrema are not chemical identifications."
            });
        }
        // Plan checks are included only if the plan was prepared for the same hash captured at the
        // start of this operation, so checks from a different configuration are not offered as
        // current.
        if (plan is not null && plan.ContextSha256 == operationSourceContext)
        {
            context["preparedPlanValidation"] = JsonSerializer.SerializeToNode(new
            {
                candidateCanExecute = plan.CanExecute,
                validationChecks = plan.ValidationIssues,
                baselineContextSha256 = plan.ContextSha256,
                boundary = "These are actual preparation checks for this exact current configuration. A runnable plan is not scientific acceptance."
            });
        }
        // The whole context travels as one JSON string together with the question; the token lets
        // Cancel interrupt the request.
        var reply = await vision.AskAsync(question.Text, context.ToJsonString(), ct);
        answer.Text = L("Fuentes priorizadas por IA local; se muestra el texto original de los pasajes. La selección no valida los resultados científicos.\n\n", "Sources prioritized by local AI; original passage text is shown. The selection does not validate scientific results.\n\n") + reply.Text + $"\n\n{reply.Model} · {reply.Mode}\nInput SHA256 {reply.InputSha256}";
        // The trace stores the question, the reply, the full context sent and each fragment's id
        // and hash, so the answer can be matched to its sources later.
        await SaveTraceAsync("rag", new { question = question.Text, reply, context, evidence = hits.Select(h => new { h.FragmentId, h.Sha256 }) }, ct);
        status.Text = L("Consulta local completada; las acciones de cálculo están en Plan y ejecución.", "Local consultation complete; calculation actions are in Plan and execution.");
    }

    /// <summary>
    /// Runs only when the Jev box was ticked at the start of the operation, since ReadSettings
    /// copied the checkbox into settings just before this call.
    /// </summary>
    private async Task AskJevAsync(CancellationToken ct)
    {
        if (!settings.JevEnabled) throw new InvalidOperationException(L("Jev está desactivado. Puede habilitarlo explícitamente en Configuración.", "Jev is disabled. You can explicitly enable it in Settings."));
        // Only the question and the documentary context from the retrieved fragments are passed to
        // the Jev client; the spectrum and scientific context are not added here.
        var hits = Retrieve();
        if (hits.Count == 0) throw new InvalidOperationException(evidence.Text);
        status.Text = L("Consulta explícita a TypeSafe: pregunta y documentación; sin imágenes ni datos espectrales.", "Explicit request to TypeSafe: question and documentation; no images or spectral data.");
        using var jev = new BeatrixJevClient(settings);
        var suggestion = await jev.SuggestAsync(question.Text, BeatrixRag.BuildContext(hits, language), ct);
        // The probability is formatted as a percentage with one decimal, so 0.873 shows as about
        // 87.3% in the current culture.
        answer.Text = L("Sugerencia de Jev · no ejecuta acciones\n", "Jev suggestion · does not execute actions\n") + $"{suggestion.Action}\n{suggestion.Probability:P1}\n{suggestion.Note}\n{suggestion.Model}";
        await SaveTraceAsync("jev", new { question = question.Text, suggestion, evidence = hits.Select(h => new { h.FragmentId, h.Sha256 }) }, ct);
        status.Text = L("Sugerencia recibida; necesita contraste con el contexto científico.", "Suggestion received; check it against the scientific context.");
    }

    /// <summary>
    /// Sends a fixed short prompt with a plain context string to confirm the local model answers;
    /// the result goes to the answer box and no trace is written.
    /// </summary>
    private async Task TestLocalAsync(CancellationToken ct)
    {
        using var vision = new BeatrixVisionClient(settings);
        var reply = await vision.AskAsync(L("Responde brevemente que el modelo local está disponible.", "Briefly confirm that the local model is available."), "runtime_probe=true", ct);
        answer.Text = reply.Text + "\n" + reply.Model + " · " + reply.Mode;
        status.Text = L("Inferencia local comprobada. Esta prueba no evalúa calidad científica ni visión.", "Local inference checked. This probe does not evaluate scientific quality or vision.");
    }

    /// <summary>
    /// Called on Loaded and after a spectrum description; a host failure appears in the vision text
    /// instead of the status line.
    /// </summary>
    private void RefreshSpectrum()
    {
        try { spectrumPlot.Spectrum = host.Spectrum(); spectrumPlot.InvalidateVisual(); }
        catch (Exception e) { visionText.Text = e.Message; }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. With no spectrum it throws, and RunAsync
    /// shows that message.
    /// </summary>
    private Task InspectAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var data = host.Spectrum() ?? throw new InvalidOperationException(L("Cargue un espectro primero.", "Load a spectrum first."));
        var inspection = BeatrixSpectrumVision.Inspect(data, 24);
        // Updates the on-screen plot and the peak grid from the same data that was inspected, so
        // the table and curve match.
        spectrumPlot.Spectrum = data; spectrumPlot.InvalidateVisual(); peaks.ItemsSource = inspection.Peaks;
        visionText.Text = inspection.Summary + "\nSHA256 " + inspection.Sha256 + "\n" + string.Join("\n", inspection.Warnings);
        status.Text = L("Inspección numérica local; picos candidatos, sin identificación química.", "Local numerical inspection; candidate peaks, no chemical identification.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only PNG and JPEG files are offered, and the image is checked and previewed before the path
    /// is stored for DescribeAsync.
    /// </summary>
    private void AttachImage()
    {
        var dialog = new OpenFileDialog { Filter = "PNG/JPEG|*.png;*.jpg;*.jpeg", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var info = new FileInfo(dialog.FileName);
            // Files over 12,000,000 bytes are rejected before decoding, and the message appears in
            // the status line.
            if (info.Length > 12_000_000) throw new InvalidDataException(L("Seleccione una imagen de hasta 12 MB.", "Choose an image up to 12 MB."));
            // OnLoad reads the file fully during EndInit, so the file is not held open afterwards.
            // Decoding to 1600 px wide limits memory for the preview, and freezing makes the
            // bitmap read-only. The vision client later receives the path, not this bitmap.
            var bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.DecodePixelWidth = 1600; bitmap.UriSource = new(dialog.FileName); bitmap.EndInit(); bitmap.Freeze();
            imagePreview.Source = bitmap;
            imagePath = dialog.FileName; imageLabel.Text = imagePath; visionText.Clear(); status.Text = L("Imagen adjunta localmente; pulse Ver imagen adjunta para interpretarla.", "Image attached locally; choose View attached image to interpret it.");
        }
        catch (Exception e) { status.Text = e.Message; }
    }

    /// <summary>
    /// Describes either a fresh rendering of the current spectrum or the attached image; the
    /// numbers shown in the grid come from InspectAsync, not from the model.
    /// </summary>
    private async Task DescribeAsync(bool currentSpectrum, CancellationToken ct)
    {
        string path;
        if (currentSpectrum)
        {
            await InspectAsync(ct);
            // A separate renderer, measured and arranged at a fixed 1200×420, is used because an
            // element outside the visual tree otherwise has zero ActualWidth and ActualHeight.
            // OnRender returns early below 70 px, so without this layout step the image would be
            // empty.
            var renderer = new StationSpectrumPlot { Spectrum = spectrumPlot.Spectrum, Label = spectrumPlot.Label };
            renderer.Measure(new(1200, 420)); renderer.Arrange(new(0, 0, 1200, 420)); renderer.UpdateLayout();
            // Renders at 96 dpi, so the bitmap is exactly 1200×420 pixels, matching the arranged
            // size.
            var bitmap = new RenderTargetBitmap(1200, 420, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(renderer);
            var directory = TraceDirectory(); Directory.CreateDirectory(directory);
            // A random file name keeps repeated views from overwriting each other in the trace
            // folder.
            path = System.IO.Path.Combine(directory, Guid.NewGuid().ToString("N") + "-spectrum.png");
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(path)) encoder.Save(stream);
            imageLabel.Text = L("Vista del espectro actual: ", "Current spectrum view: ") + path;
        }
        else path = imagePath ?? throw new InvalidOperationException(L("Adjunte una imagen PNG o JPEG primero.", "Attach a PNG or JPEG image first."));
        using var vision = new BeatrixVisionClient(settings);
        // The question the user typed is appended after fixed instructions that limit the model to
        // a qualitative description.
        var visualQuestion = L("Describe cualitativamente los picos o extremos visibles, solapamiento, línea base, recorte y legibilidad de los ejes. No des coordenadas, valores ni conteos de componentes desde píxeles. No identifiques moléculas ni deduzcas difusión o masa. Atiende esta pregunta adicional sólo si la imagen aporta evidencia cualitativa:\n", "Qualitatively describe visible peaks or extrema, overlap, baseline, clipping and axis readability. Do not give coordinates, values or component counts from pixels. Do not identify molecules or infer diffusion or mass. Address this additional question only if the image provides qualitative evidence:\n") + question.Text;
        var reply = await vision.DescribeAsync(path, visualQuestion, ct);
        visionText.Text = L("Descripción visual cualitativa generada localmente. Coordenadas, intensidades y picos se consultan en los datos y la tabla numérica; la imagen no los valida.\n\n", "Locally generated qualitative visual description. Use the data and numerical table for coordinates, intensities and peaks; the image does not validate them.\n\n") + reply.Text + $"\n\n{reply.Model} · {reply.Mode}\nInput SHA256 {reply.InputSha256}";
        // The trace records which file was described and whether it came from the numerical
        // rendering or from a user image.
        await SaveTraceAsync("vision", new { path, question = visualQuestion, reply, numericalCanvas = currentSpectrum }, ct);
        status.Text = L("Revisión visual completada; resultados y selecciones conservados.", "Visual review complete; results and selections retained.");
        // Redraws the on-screen plot from the host, since the host's spectrum may have been
        // replaced while the model answered.
        if (currentSpectrum) RefreshSpectrum();
    }

    /// <summary>
    /// Drops the old plan before asking for a new one, so a failed or cancelled preparation leaves
    /// no stale plan that can execute.
    /// </summary>
    private async Task PrepareAsync(CancellationToken ct)
    {
        InvalidatePlan();
        plan = await host.PrepareAsync(outputRoot.Text, ct); executed = false;
        // The plan text shows the summary, the output folder, the context hash, any validation
        // issues and, when present, the reviewable configuration JSON.
        planText.Text = plan.Summary + "\n\n" + L("Salida nueva: ", "New output: ") + plan.OutputDirectory + "\nContext SHA256 " + plan.ContextSha256 + (plan.ValidationIssues.Count > 0 ? "\n\n" + string.Join("\n", plan.ValidationIssues) : "") + (string.IsNullOrWhiteSpace(plan.ReviewConfigurationJson) ? "" : "\n\n" + L("Receta exacta revisable (datos, no instrucciones)\n", "Exact reviewable recipe (data, not instructions)\n") + plan.ReviewConfigurationJson);
        status.Text = plan.CanExecute ? L("Plan preparado. Revíselo y pulse Ejecutar plan revisado.", "Plan prepared. Review it and choose Run reviewed plan.") : L("Plan bloqueado por comprobaciones científicas pendientes.", "Plan blocked by pending scientific checks.");
    }

    /// <summary>
    /// Requires an executable plan that has not run yet, and a host hash equal to the plan's; a
    /// mismatch drops the plan so a new one must be prepared.
    /// </summary>
    private async Task ExecuteAsync(CancellationToken ct)
    {
        if (plan is not { CanExecute: true } || executed) throw new InvalidOperationException(L("Prepare un plan válido primero.", "Prepare a valid plan first."));
        if (host.ContextSha256() != plan.ContextSha256) { InvalidatePlan(); throw new InvalidOperationException(L("La configuración cambió; prepare otro plan.", "Settings changed; prepare another plan.")); }
        // The Progress is created on the UI thread, so each reported line is posted back there
        // before it updates the status text.
        var receipt = await host.ExecuteAsync(plan, new Progress<string>(line => status.Text = line), ct);
        // Marks the plan as used, so RunAsync's finally block leaves Execute disabled, and appends
        // the receipt below the plan.
        executed = true; planText.Text += "\n\n" + receipt;
        status.Text = L("Ejecución terminada. Consulte el recibo y los resultados de la nueva revisión.", "Execution finished. Review the receipt and results of the new revision.");
    }

    /// <summary>
    /// Per-user local application-data folder, shared by conversation traces and the spectrum PNGs
    /// written by DescribeAsync.
    /// </summary>
    private static string TraceDirectory() => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "Station", "Conversations");

    /// <summary>
    /// Each trace gets its own file, named by a UTC timestamp to the millisecond plus a GUID, so
    /// two traces saved in the same millisecond still get distinct names.
    /// </summary>
    private async Task SaveTraceAsync(string kind, object details, CancellationToken ct)
    {
        var directory = TraceDirectory(); Directory.CreateDirectory(directory);
        var path = System.IO.Path.Combine(directory, DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff", System.Globalization.CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".json");
        // Read again at save time, so the trace records both hashes and whether they differ; a
        // context-free operation has a null baseline and always records no change.
        var current = host.ContextSha256();
        var result = new
        {
            schema = "pelbetor.beatrix-station.conversation.v1",
            kind, language, baselineContextSha256 = operationSourceContext, currentContextSha256 = current, contextChangedDuringOperation = operationSourceContext is not null && operationSourceContext != current, storedAtUtc = DateTimeOffset.UtcNow, details,
            executesActions = false
        };
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), ct);
    }

    /// <summary>
    /// Draws a signed spectrum as a line with the ppm axis reversed, so the highest ppm is on the
    /// left, plus seven tick labels, an axis title and a caption.
    /// </summary>
    private sealed class StationSpectrumPlot : FrameworkElement
    {
        public SpectrumData? Spectrum { get; set; }
        public string Label { get; set; } = "Signed intensity · numerical spectrum";
        protected override void OnRender(DrawingContext dc)
        {
            // Below 70 px in either dimension nothing is drawn, because the fixed margins would
            // leave no plot area.
            base.OnRender(dc); var w = ActualWidth; var h = ActualHeight; if (w < 70 || h < 70) return;
            dc.DrawRectangle(Brushes.White, new Pen(System.Windows.Media.Brushes.LightGray, 1), new(0, 0, w, h));
            // Needs at least two points and matching ppm and intensity lengths; otherwise only the
            // white frame appears.
            var spectrum = Spectrum; if (spectrum is null || spectrum.Ppm.Length < 2 || spectrum.Ppm.Length != spectrum.Intensity.Length) return;
            var finite = spectrum.Intensity.Where(double.IsFinite).ToArray(); if (finite.Length == 0) return;
            // The vertical range always includes zero and ignores non-finite values. For values
            // from 5 to 10 the range is 0 to 10; if every value is 0 the range becomes 0 to 1, so
            // the divisions below never divide by zero.
            var lo = Math.Min(0.0, finite.Min()); var hi = finite.Max(); if (hi <= lo) hi = lo + 1;
            // Ppm maps right to left. With pMin 0 and pMax 10, a point at 7.5 ppm lands at left +
            // 0.25·plotW.
            var pMin = spectrum.Ppm.Min(); var pMax = spectrum.Ppm.Max(); if (pMax <= pMin) return;
            // Keeps 45 px left and 20 px top, and leaves 20 px on the right and 45 px at the
            // bottom for the tick labels and axis title.
            const double left = 45, top = 20; var plotW = w - 65; var plotH = h - 65;
            // Preserve sharp signals by drawing min/max envelopes for columns that contain many spectrometer points.
            var geometry = new StreamGeometry(); using (var g = geometry.Open())
            {
                // Becomes true once the first finite point has opened the figure; every later
                // point is joined to it by a line.
                var started = false;
                // Skips points whose ppm or intensity is not finite, so a NaN never reaches the
                // geometry; the line simply joins the neighbouring finite points.
                void Add(int j) { if (!double.IsFinite(spectrum.Ppm[j]) || !double.IsFinite(spectrum.Intensity[j])) return; var p = new Point(left + (pMax - spectrum.Ppm[j]) / (pMax - pMin) * plotW, top + (hi - spectrum.Intensity[j]) / (hi - lo) * plotH); if (!started) { g.BeginFigure(p, false, false); started = true; } else g.LineTo(p, true, false); }
                // Points per column come from integer division. For example, 65536 points over a
                // 935 px plot give 70 points per column, while fewer points than pixels give 1
                // point each.
                var chunk = Math.Max(1, spectrum.Ppm.Length / Math.Max(1, (int)plotW));
                for (var start = 0; start < spectrum.Ppm.Length; start += chunk)
                {
                    var end = Math.Min(start + chunk, spectrum.Ppm.Length);
                    var minIndex = start; var maxIndex = start;
                    // Finds the indices of the lowest and highest intensity within this column's
                    // points.
                    for (var j = start + 1; j < end; j++) { if (spectrum.Intensity[j] < spectrum.Intensity[minIndex]) minIndex = j; if (spectrum.Intensity[j] > spectrum.Intensity[maxIndex]) maxIndex = j; }
                    Add(start);
                    // Each column adds its first point, then its two extremes in index order, then
                    // its last point. The path therefore moves forward through the data while
                    // keeping each column's full vertical span.
                    if (minIndex < maxIndex) { Add(minIndex); Add(maxIndex); } else { Add(maxIndex); Add(minIndex); }
                    Add(end - 1);
                }
            }
            geometry.Freeze();
            dc.DrawGeometry(null, new Pen(Brushes.SteelBlue, 1.2), geometry);
            dc.DrawLine(new(Brushes.Gray, 1), new(left, top + plotH), new(left + plotW, top + plotH));
            // Seven labels at equal spacing, running from pMax at the left edge to pMin at the
            // right edge, in invariant culture with four significant digits.
            for (var i = 0; i <= 6; i++)
            {
                var x = left + i * plotW / 6; var value = pMax - i * (pMax - pMin) / 6;
                dc.DrawText(Text(value.ToString("G4", System.Globalization.CultureInfo.InvariantCulture)), new(x - 14, top + plotH + 5));
            }
            dc.DrawText(Text("δ / ppm"), new(left + plotW / 2 - 20, h - 22));
            dc.DrawText(Text(Label), new(left, 2));
        }
        /// <summary>
        /// Uses this element's DPI, so the text is sized correctly on high-DPI displays and in
        /// off-screen rendering.
        /// </summary>
        private FormattedText Text(string value) => new(value, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new("Segoe UI"), 11, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }
}
