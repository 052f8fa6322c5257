/*
 * Runs a background advisor that watches the analysis host and turns its current help context into
 * advice tips. The tips go into a capped history and can also appear in an auto-hiding popup. A
 * one-second dispatcher timer calls TickAsync, which checks in turn: enablement, snooze, busy
 * state, availability, a quiet period after interaction, and a loaded sample. Only then does it
 * emit rule findings or a convection review, or hand off to AnalyzeAsync when the cadence allows.
 * Host, result, session and language events bump revision counters or reset state through Changed,
 * and the commands act only on tips whose key matches the current context. Start begins ticking,
 * and Dispose detaches every subscription made in the constructor.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;
using ResinDrareDex.LocalAI;
namespace PelbeTor.App.ViewModels;
public sealed partial class ProactiveAdvisorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Returns the Spanish text only when UiText.Language is exactly "es"; any other language value
    /// gets the English text.
    /// </summary>
    private static string L(string es, string en) => UiText.Language == "es" ? es : en;
    private readonly MainViewModel _host;
    private readonly SpectrumRegionSession _session;
    private readonly AssistantRuntime _runtime;
    private readonly Func<bool> _available;
    /// <summary>
    /// Defaults to always false; while true, ticks only wait and new toasts are deferred instead of
    /// shown.
    /// </summary>
    private readonly Func<bool> _interacting;
    /// <summary>
    /// Injectable clock, defaulting to UtcNow; every timing rule here (snooze, 2-second quiet
    /// period, 20-second toast spacing, 16-second toast lifetime) reads it.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<double?> _molecules;
    private readonly Action<double?> _ask;
    private readonly Action<string> _documents;
    private readonly Action<AssistantCandidate>? _references;
    private readonly string _traceDirectory;
    private readonly DispatcherTimer _timer;
    private readonly AdviceCadence _cadence;
    /// <summary>
    /// The set and queue pair form a bounded set. The queue keeps insertion order so that the
    /// oldest ids leave the set once more than 128 are held.
    /// </summary>
    private readonly HashSet<string> _ruleSeen = [];
    private readonly Queue<string> _ruleOrder = [];
    /// <summary>
    /// Same bounded-set scheme for dismissed context keys, also capped at 128.
    /// </summary>
    private readonly HashSet<string> _dismissed = [];
    private readonly Queue<string> _dismissalOrder = [];
    private CancellationTokenSource? _cancel;
    /// <summary>
    /// _tickRunning makes a TickAsync call that arrives while another is still in progress return
    /// at once.
    /// </summary>
    private bool _disposed, _running, _tickRunning;
    private bool _toastVisible;
    /// <summary>
    /// Set when a non-null tip is chosen through Selected and cleared only on language change.
    /// While set, AddTip keeps the existing selection and ReplaceTip stops offering toasts.
    /// </summary>
    private bool _selectionPinned;
    /// <summary>
    /// True only while ReplaceTip swaps a history entry, so any Selected write arriving during that
    /// swap is ignored.
    /// </summary>
    private bool _updatingHistory;
    /// <summary>
    /// Bumped by ResultsUpdated and Invalidated and folded into the key, so an unchanged-looking
    /// context after a recompute still yields a new key and older tips stop being current.
    /// </summary>
    private long _spectrumRevision, _resultRevision;
    /// <summary>
    /// Last key seen by TickAsync; DismissCommand dismisses this key rather than the key of the
    /// displayed toast.
    /// </summary>
    private string _key = "";
    private string _status = "";
    private string _error = "";
    private DateTimeOffset _interaction;
    private DateTimeOffset _snoozeUntil;
    private DateTimeOffset _toastUntil;
    /// <summary>
    /// MinValue lets the first toast pass the 20-second spacing check immediately.
    /// </summary>
    private DateTimeOffset _lastToast = DateTimeOffset.MinValue;
    private ProactiveTip? _toast;
    private ProactiveTip? _selected;
    /// <summary>
    /// A tip held back because the user was active. A later tick shows it only if its key is still
    /// current, not dismissed, and 20 seconds have passed since the last toast.
    /// </summary>
    private ProactiveTip? _deferredToast;

    public ObservableCollection<ProactiveTip> History { get; } = [];
    public RelayCommand DismissCommand { get; }
    public RelayCommand SnoozeCommand { get; }
    public RelayCommand ReviewCommand { get; }
    public RelayCommand AskCommand { get; }
    public RelayCommand DocumentCommand { get; }
    public RelayCommand OpenHistoryCommand { get; }
    public RelayCommand ReviewNowCommand { get; }
    /// <summary>
    /// Counting a collection raises no notification here, so AddTip and LanguageChanged raise this
    /// property explicitly.
    /// </summary>
    public string HistoryStatus => L($"{History.Count} sugerencias en esta sesión", $"{History.Count} suggestions in this session");
    public Action? ShowHistory { get; set; }
    public bool ToastHovered { get; set; }
    public bool ToastVisible { get => _toastVisible; private set => SetProperty(ref _toastVisible, value); }
    public ProactiveTip? Toast { get => _toast; private set => SetProperty(ref _toast, value); }
    /// <summary>
    /// A non-null write pins the selection, while writing null leaves any existing pin in place.
    /// </summary>
    public ProactiveTip? Selected
    {
        get => _selected;
        set
        {
            if (_updatingHistory) return;
            if (value is not null) _selectionPinned = true;
            SelectTip(value);
        }
    }
    public string ReviewLabel => Selected?.Reference is null ? L("Revisar moléculas", "Review molecules") : L("Revisar referencia", "Review standard");
    public bool IsRunning { get => _running; private set { SetProperty(ref _running, value); OnPropertyChanged(nameof(Status)); } }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string ErrorDetail { get => _error; private set => SetProperty(ref _error, value); }
    /// <summary>
    /// Recomputed from the host on every read; TickAsync raises its change when the context key
    /// moves.
    /// </summary>
    public string ContextLabel => _host.CreateScientificHelpContext().Identity;
    public bool Enabled
    {
        get => _host.ProactiveHelpEnabled;
        // Saves both flags through the host, passing PopupsEnabled unchanged, then Changed cancels
        // pending work and restarts the quiet period.
        set { _host.SaveProactiveHelp(value, PopupsEnabled); Changed(); OnPropertyChanged(nameof(Enabled)); }
    }
    public bool PopupsEnabled
    {
        get => _host.ProactivePopupsEnabled;
        // Turning popups off also drops the deferred toast, so a later tick cannot bring it back.
        set { _host.SaveProactiveHelp(Enabled, value); if (!value) { ToastVisible = false; _deferredToast = null; } OnPropertyChanged(nameof(PopupsEnabled)); }
    }
    /// <summary>
    /// Evaluated against the clock on each read, so the label changes only when a change
    /// notification is raised, not when the snooze expires.
    /// </summary>
    public string SnoozeLabel => _snoozeUntil > _now() ? L("Reanudar ahora", "Resume now") : L("Pausar 10 min", "Pause 10 min");
    public bool SelectedIsCurrent => Selected is not null && IsCurrent(Selected);
    public string SelectionState => Selected is null
        ? ""
        : !SelectedIsCurrent
            ? L("Histórico: cambió la rampa o configuración. Acciones desactivadas.", "Historical: ramp or settings changed. Actions disabled.")
            : L("Contexto actual · propuesta revisable", "Current context · reviewable proposal");

    public ProactiveAdvisorViewModel(
        MainViewModel host,
        SpectrumRegionSession session,
        AssistantRuntime runtime,
        Func<bool> available,
        Action<double?> molecules,
        Action<double?> ask,
        Action<string> documents,
        string? traceDirectory = null,
        Func<DateTimeOffset>? now = null,
        AdviceCadence? cadence = null,
        Action<AssistantCandidate>? references = null,
        Func<bool>? interacting = null)
    {
        _host = host;
        _session = session;
        _runtime = runtime;
        _available = available;
        _references = references;
        _interacting = interacting ?? (() => false);
        _molecules = molecules;
        _ask = ask;
        _documents = documents;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _traceDirectory = traceDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ResinDrareDex",
            "AssistantLogs",
            "Proactive");
        _cadence = cadence ?? new();
        // Starting at construction time makes the first ticks wait out the 2-second quiet period.
        _interaction = _now();
        DismissCommand = new(_ =>
        {
            // Only a newly added key is queued. Once 129 keys are held, the oldest one is evicted
            // and its toasts can appear again.
            if (_dismissed.Add(_key))
            {
                _dismissalOrder.Enqueue(_key);
                while (_dismissalOrder.Count > 128) _dismissed.Remove(_dismissalOrder.Dequeue());
            }
            _deferredToast = null;
            ToastVisible = false;
        });
        // Toggles the snooze: an active snooze is cleared to MinValue, otherwise it runs 10
        // minutes from now. Changed then cancels work in flight.
        SnoozeCommand = new(_ => { _snoozeUntil = _snoozeUntil > _now() ? DateTimeOffset.MinValue : _now().AddMinutes(10); Changed(); OnPropertyChanged(nameof(SnoozeLabel)); });
        // CanExecute needs a ppm, a current tip and, for reference tips, a references handler.
        // Execute sends reference tips to that handler and all others to the molecule review with
        // the tip's ppm.
        ReviewCommand = new(p => { var tip = Tip(p); if (tip is not null && IsCurrent(tip)) { ToastVisible = false; if (tip.Reference is { } reference) _references?.Invoke(reference); else _molecules(tip.Ppm); } }, p => { var tip = Tip(p); return tip?.Ppm is not null && IsCurrent(tip) && (tip.Reference is null || _references is not null); });
        // Uses the explicit tip parameter or, failing that, the selected tip, and only while it
        // matches the current context.
        AskCommand = new(p => { var tip = Tip(p); if (tip is not null && IsCurrent(tip)) { ToastVisible = false; _ask(tip.Ppm); } }, p => { var tip = Tip(p); return tip is not null && IsCurrent(tip); });
        DocumentCommand = new(p => { var tip = Tip(p); if (tip is not null && IsCurrent(tip)) { ToastVisible = false; _documents(tip.ArticleId); } }, p => { var tip = Tip(p); return tip is not null && IsCurrent(tip); });
        OpenHistoryCommand = new(p =>
        {
            // Falls back through the clicked tip, the visible toast, the preferred tip for the
            // last key, the current selection and the newest history entry.
            var clicked = p as ProactiveTip ?? Toast ?? PreferredTip(_key) ?? Selected ?? History.FirstOrDefault();
            // Maps to the History element with the same Id, so the list selection binds to the
            // collection instance; a non-null value also pins the selection.
            Selected = clicked is null ? null : History.FirstOrDefault(t => t.Id == clicked.Id) ?? clicked;
            ToastVisible = false;
            _deferredToast = null;
            ShowHistory?.Invoke();
        });
        // Clears the snooze and any dismissal of the current key. An existing tip for the key is
        // reselected and re-shown without new analysis.
        ReviewNowCommand = new(async _ =>
        {
            if (!Enabled || _host.IsBusy) return;
            _snoozeUntil = DateTimeOffset.MinValue;
            OnPropertyChanged(nameof(SnoozeLabel));
            var key = GetKey(_host.CreateScientificHelpContext());
            _dismissed.Remove(key);
            if (PreferredTip(key) is { } restored)
            {
                Selected = restored;
                if (PopupsEnabled) ShowToast(restored);
                Status = L("Beatrix · consejo recuperado; puede preguntar o revisar sus fuentes", "Beatrix · advice restored; ask a follow-up or inspect its sources");
                return;
            }
            // Backdating by 4 seconds passes the 2-second quiet check (4 ≥ 2), and ReviewAgain
            // lets the cadence retry this key before the tick runs immediately.
            _interaction = _now() - TimeSpan.FromSeconds(4); _cadence.ReviewAgain(key); await TickAsync();
        }, _ => Enabled && !_host.IsBusy);
        // Background priority keeps ticks behind input and rendering work on the dispatcher.
        _timer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += TimerTick;
        _session.Invalidated += Invalidated;
        _host.ResultsUpdated += ResultsChanged;
        _host.PropertyChanged += HostChanged;
        UiText.LanguageChanged += LanguageChanged;
        Status = L("Beatrix · esperando contexto", "Beatrix · waiting for context");
    }

    /// <summary>
    /// Ignored after Dispose, so a disposed instance never restarts its timer.
    /// </summary>
    public void Start() { if (!_disposed) _timer.Start(); }

    private ProactiveTip? Tip(object? parameter) => parameter as ProactiveTip ?? Selected;
    /// <summary>
    /// History is newest-first, so this returns the newest spectral-candidate tip for the key, or
    /// else the newest tip of any kind for it.
    /// </summary>
    private ProactiveTip? PreferredTip(string key) =>
        History.FirstOrDefault(t => t.Key == key && t.IsSpectralCandidate)
        ?? History.FirstOrDefault(t => t.Key == key);

    /// <summary>
    /// Bypasses pinning and refreshes command state only when the selection actually changed.
    /// </summary>
    private void SelectTip(ProactiveTip? tip)
    {
        if (SetProperty(ref _selected, tip, nameof(Selected)))
            RefreshActions();
    }

    /// <summary>
    /// The key combines the help context, the UI language and both revision counters; a change in
    /// any of them yields a different key.
    /// </summary>
    private string GetKey(ScientificHelpContext context) =>
        ProactiveAdvice.ContextKey(context, UiText.Language, _spectrumRevision, _resultRevision);

    /// <summary>
    /// False while the host is busy, so every tip action is disabled during computation as well as
    /// after disposal.
    /// </summary>
    private bool IsCurrent(ProactiveTip tip) =>
        !_disposed && !_host.IsBusy && tip.Key == GetKey(_host.CreateScientificHelpContext());

    public void Interaction()
    {
        _interaction = _now();
        _cadence.Touch(_interaction);
        // A visible toast whose key is not dismissed is kept as deferred, so a later quiet tick
        // can bring it back.
        if (ToastVisible && Toast is { } visible && !_dismissed.Contains(visible.Key)) _deferredToast = visible;
        ToastVisible = false;
    }
    /// <summary>
    /// Unlike Interaction, this hides the toast without deferring it.
    /// </summary>
    public void Suspend() { _cancel?.Cancel(); ToastVisible = false; }

    /// <summary>
    /// Any context change cancels work, restarts the quiet period and cadence stability, and
    /// re-evaluates which actions apply.
    /// </summary>
    private void Changed()
    {
        Suspend();
        _interaction = _now();
        _cadence.Touch(_interaction);
        RefreshActions();
    }
    private void HostChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Status and version updates are ignored so that frequent status text does not keep
        // restarting the quiet period; only the five listed properties count as context changes.
        if (e.PropertyName is nameof(MainViewModel.StatusText) or nameof(MainViewModel.StatusDetail) or nameof(MainViewModel.ProductVersion)) return;
        if (e.PropertyName is nameof(MainViewModel.IsBusy) or nameof(MainViewModel.SelectedBatchSample) or nameof(MainViewModel.CursorIndex) or nameof(MainViewModel.CurrentPageIndex) or nameof(MainViewModel.SelectedResultSignal)) Changed();
    }
    /// <summary>
    /// Bumping the revision changes the key even when the visible context is identical.
    /// </summary>
    private void ResultsChanged(object? sender, EventArgs e) { _resultRevision++; Changed(); }
    private void Invalidated(object? sender, EventArgs e) { _spectrumRevision++; Changed(); }
    private void LanguageChanged(object? sender, EventArgs e)
    {
        Changed();
        // Advice objects are immutable and compatible with the current UI culture. Never translate
        // an old generated message after the user switches language; analyze the current context.
        Selected = null;
        // Unpinning lets the next new tip become the selection again.
        _selectionPinned = false;
        Toast = null;
        History.Clear();
        OnPropertyChanged(nameof(HistoryStatus));
        OnPropertyChanged(nameof(SnoozeLabel));
        OnPropertyChanged(nameof(Enabled));
        OnPropertyChanged(nameof(PopupsEnabled));
    }
    /// <summary>
    /// Async void bridge for the timer event; TickAsync catches its own exceptions.
    /// </summary>
    private async void TimerTick(object? sender, EventArgs e) => await TickAsync();

    public async Task TickAsync()
    {
        if (_disposed || _tickRunning) return;
        _tickRunning = true;
        try
        {
            var now = _now();
            // A hovered toast stays up past its 16-second lifetime and hides on the first
            // unhovered tick after it.
            if (ToastVisible && now >= _toastUntil && !ToastHovered) ToastVisible = false;
            var context = _host.CreateScientificHelpContext();
            var key = GetKey(context);
            if (key != _key)
            {
                // On a key change, work for the old context is cancelled and its deferred toast
                // dropped, and the cadence starts observing the new key's stability.
                _key = key;
                _cancel?.Cancel();
                ToastVisible = false;
                _deferredToast = null;
                _cadence.Observe(key, now);
                RefreshActions();
                OnPropertyChanged(nameof(ContextLabel));
            }
            // Pause is checked before the busy state, so a paused advisor always reports paused.
            if (!Enabled || _snoozeUntil > now)
            {
                Suspend();
                Status = L("IA proactiva pausada", "Proactive AI paused");
                return;
            }
            if (context.Busy || !_available() || _runtime.ManualPending)
            {
                Suspend();
                Status = L("IA en espera · priorizando tu trabajo", "AI waiting · your work has priority");
                return;
            }
            // Unlike the two branches above, this wait does not call Suspend, so work already
            // running continues.
            if (_interacting() || now - _interaction < TimeSpan.FromSeconds(2))
            {
                Status = L("Beatrix · espero una pausa breve para mostrar consejos", "Beatrix · waiting for a short pause to show advice");
                return;
            }
            // Without a data root, only page 3 with the "api" inversion engine proceeds.
            if (string.IsNullOrWhiteSpace(context.Sample.DataRoot)
                && !(context.CurrentPageIndex == 3 && context.Settings.InversionEngine == "api"))
            {
                Status = L("Beatrix · importa una muestra", "Beatrix · import a sample");
                return;
            }
            // Replays a deferred toast only for the same key, once 20 seconds have passed since
            // the last toast shown.
            if (PopupsEnabled && !ToastHovered && _deferredToast is { } pending
                && pending.Key == key && !_dismissed.Contains(key) && now - _lastToast >= TimeSpan.FromSeconds(20))
            { _deferredToast = null; ShowToast(pending); }
            var findings = ProactiveAdvice.Findings(context, UiText.Language);
            // Only the first finding is used. The key-plus-id rule memory adds it once per context
            // instead of on every one-second tick.
            if (findings.FirstOrDefault() is { } finding && RememberRule($"{key}:{finding.Id}"))
            {
                var tipCard = ResearchKnowledgeRules.ContextualCard(context, findings, UiText.Language);
                // The body joins evidence, interpretation and next step, plus the card's
                // limitations when a card exists; the document id then becomes "DOC_" plus the
                // card id.
                var tip = new ProactiveTip(key, context.Identity, finding.Title, finding.NextStep,
                    finding.Evidence
                    + "\n\n" + finding.Interpretation + "\n\n" + finding.NextStep
                    + (tipCard == null ? "" : "\n\n" + tipCard.Title(UiText.Language) + "\n" + tipCard.Text(UiText.Language).Limitations),
                    L("Regla científica · sin esperar al LLM", "Scientific rule · independent of LLM"),
                    ScientificHelpKnowledge.Get(finding.ArticleId).Source
                    + (tipCard == null ? "" : "\n" + ResearchKnowledge.SourceCitation(tipCard, true)),
                    now, null, tipCard == null ? finding.ArticleId : "DOC_" + tipCard.Id, false);
                AddTip(tip);
            }
            // Rule tips above still appear while analysis runs, but the convection review, cadence
            // and new analysis wait.
            if (IsRunning) return;
            // The convection branch applies unless page 1 or 2 has a cursor ppm, in which case the
            // flow continues to regular analysis.
            if (context.ConvectionSummary != null
                && !(context.CurrentPageIndex is 1 or 2 && context.CursorPpm != null))
            {
                if (RememberRule($"{key}:convection-sources"))
                {
                    var docs = ConvectionGuidance.Documents(UiText.Language)
                        .Where(d => d.Id is "FLOW_identifiability" or "FLOW_validation" or "FLOW_safety").ToArray();
                    AddTip(new(key, context.Identity,
                        L("Beatrix · revisión de convección", "Beatrix · convection review"),
                        L("Revise por separado movimiento, D y distribución. Los bloqueos no se eliminan con un R² alto.", "Review motion, D and distribution separately. High R² does not remove the gates."),
                        context.ConvectionSummary + "\n\n" + string.Join("\n\n", docs.Select(d => d.Title + "\n" + d.Text)),
                        L("Diagnóstico calculado y documentación · este aviso no depende del LLM", "Computed diagnosis and documentation · this alert does not depend on the LLM"),
                        "https://doi.org/10.1016/j.jmr.2014.12.006 ; https://doi.org/10.3390/molecules27196399 ; https://doi.org/10.1002/nbm.3505 ; https://doi.org/10.1016/S1090-7807(03)00130-7 ; https://doi.org/10.1002/mrc.70006 ; https://www.lsu.edu/science/chemistry/research/nmr/files/diffusion_man.pdf",
                        _now(), null, "provenance", false));
                }
                // Completing the cadence here means this key gets the computed diagnosis instead
                // of a new AnalyzeAsync run.
                _cadence.Complete(key);
                Status = L("Beatrix · diagnóstico científico disponible; sin corrección automática", "Beatrix · scientific diagnosis available; no automatic correction");
                return;
            }
            // The cadence decides whether the key is stable enough and within its frequency budget
            // to start analysis.
            if (!_cadence.TryStart(key, now))
            {
                Status = History.Any(t => t.Key == key)
                    ? L("Beatrix · sugerencias disponibles en 12 · Sugerencias contextuales", "Beatrix · advice available in 12 · Contextual suggestions")
                    : L("Beatrix · esperando estabilidad / límite de frecuencia", "Beatrix · waiting for stability / frequency budget");
                return;
            }
            // Started without awaiting, so this tick ends and _tickRunning clears while the
            // analysis continues.
            AnalyzeAsync(context, key);
        }
        catch (Exception error)
        {
            // Any exception suspends work and reports a failure to the cadence, and the message is
            // kept for display.
            Suspend();
            _cadence.Failure(_now());
            ErrorDetail = error.Message;
            Status = L("Ayuda pausada por un error; los cálculos no cambian.", "Help backed off after an error; calculations are unchanged.");
        }
        finally { _tickRunning = false; }
    }

    private bool RememberRule(string id)
    {
        // Returns true only the first time an id is seen within the last 128 remembered ids.
        if (!_ruleSeen.Add(id)) return false;
        _ruleOrder.Enqueue(id);
        while (_ruleOrder.Count > 128) _ruleSeen.Remove(_ruleOrder.Dequeue());
        return true;
    }

    private ProactiveTip CreateCandidateTip(string key, ScientificHelpContext context, ProactiveAdvicePlan plan, RegionScan regionDiagnostic)
    {
        // Assumes at least one candidate; the first decides between reference and assignment
        // wording, the focus ppm fallback and the document id.
        var matches = plan.Input.Candidates;
        var first = matches[0];
        var referenceCandidate = (ReferenceGuidance.Definition(first) is null ? null : first);
        var prefix = referenceCandidate is null
            ? L("Posible asignación en la región seleccionada", "Possible assignment in the selected region")
            : L("Posible referencia en la región seleccionada", "Possible standard in the selected region");
        var title = string.Join(" · ", matches.Select(c => c.Title)) + L(". Hipótesis, no identidad confirmada.", ". Hypotheses, not confirmed identity.");
        var detail = L("HIPÓTESIS DEL CATÁLOGO · calculadas por reglas, no generadas por el LLM", "CATALOGUE HYPOTHESES · computed by rules, not generated by the LLM") + "\n\n"
            + string.Join("\n\n", matches.Select(c => RegionAdvicePresentation.Detail(c, regionDiagnostic)))
            + "\n\n" + L("Revise señales acompañantes, solapamientos y condiciones. Una referencia interna y un fragmento de la muestra son consultas distintas. No se ha asignado ninguna molécula ni modificado resultados.", "Check companion signals, overlap and conditions. An internal standard and a sample fragment are different questions. No molecule has been assigned and results are unchanged.");
        // Sources are deduplicated, so candidates sharing an article cite it once.
        var sources = string.Join("\n\n", matches.Select(c => RegionAdvicePresentation.Article(c.Id)?.Source ?? c.Source).Distinct());
        return new(key, context.Identity, prefix,
            title,
            detail,
            L("Reconocimiento por reglas · no identificación", "Rule-based matching · not identification"),
            sources, _now(), plan.FocusPpm ?? first.ObservedPpm.FirstOrDefault(),
            referenceCandidate is null && RegionAdvicePresentation.Article(first.Id) is not null ? "REGION_" + first.Id : "spectrum", false, referenceCandidate)
        { IsSpectralCandidate = true };
    }

    private void AddTip(ProactiveTip tip)
    {
        // Newest first, capped at 30 by removing from the end.
        History.Insert(0, tip);
        while (History.Count > 30) History.RemoveAt(History.Count - 1);
        OnPropertyChanged(nameof(HistoryStatus));
        // The toast is not the review surface. Do not steal the detail selection when a
        // second region settles; the user can move to the new item from history.
        if (!_selectionPinned || Selected is null) SelectTip(tip);
        OfferToast(tip);
    }

    private void ReplaceTip(ProactiveTip tip)
    {
        // Matches by Id; a tip not in the history is ignored entirely.
        var index = History.ToList().FindIndex(t => t.Id == tip.Id);
        if (index < 0) return;
        var previous = Selected;
        _updatingHistory = true;
        try { History[index] = tip; }
        finally { _updatingHistory = false; }
        // Keeps the previous selection, swapping in the new instance only when the replaced tip
        // was selected.
        SelectTip(previous?.Id == tip.Id ? tip : previous);
        if (Toast?.Id == tip.Id) Toast = tip;
        if (_deferredToast?.Id == tip.Id) _deferredToast = tip;
        if (!_selectionPinned) OfferToast(tip);
    }

    /// <summary>
    /// Shows at once when the user is quiet and not hovering, and either a toast for the same key
    /// is visible or 20 seconds have passed. Otherwise the tip waits as deferred; for example, a
    /// different key at 12 seconds after the last toast is deferred until a tick at 20 seconds or
    /// later.
    /// </summary>
    private void OfferToast(ProactiveTip tip)
    {
        if (!PopupsEnabled || !_available() || _dismissed.Contains(tip.Key)) return;
        var now = _now();
        if (!_interacting() && now - _interaction >= TimeSpan.FromSeconds(2)
            && !ToastHovered && ((ToastVisible && Toast?.Key == tip.Key) || now - _lastToast >= TimeSpan.FromSeconds(20)))
            ShowToast(tip);
        else _deferredToast = tip;
    }
    /// <summary>
    /// Bypasses every popup check and sets a 16-second lifetime that TickAsync enforces.
    /// </summary>
    private void ShowToast(ProactiveTip tip)
    {
        Toast = tip;
        ToastVisible = true;
        _lastToast = _now();
        _toastUntil = _now().AddSeconds(16);
    }

    private void RefreshActions()
    {
        // These values depend on the key and busy state, which raise no notifications of their
        // own, so they are refreshed explicitly.
        OnPropertyChanged(nameof(SelectedIsCurrent));
        OnPropertyChanged(nameof(SelectionState));
        OnPropertyChanged(nameof(ReviewLabel));
        ReviewNowCommand?.RaiseCanExecuteChanged();
        ReviewCommand?.RaiseCanExecuteChanged();
        AskCommand?.RaiseCanExecuteChanged();
        DocumentCommand?.RaiseCanExecuteChanged();
    }

    public void Dispose()
    {
        // A repeated call returns at once, so each event handler is detached once.
        if (_disposed) return;
        _disposed = true;
        Suspend();
        _timer.Stop();
        _timer.Tick -= TimerTick;
        _session.Invalidated -= Invalidated;
        _host.ResultsUpdated -= ResultsChanged;
        _host.PropertyChanged -= HostChanged;
        UiText.LanguageChanged -= LanguageChanged;
    }
}
