/*
 * Drives a local assistant panel that answers a question about the current spectrum or a secondary
 * window. It shows computed facts, retrieved documentation and peak candidates, and may use a
 * local model only to pick among the supplied documents. `AskAsync` runs one of three paths: a
 * secondary-window snapshot, a convection question when no model is installed, or the main
 * spectrum path with candidates and a trace file. Each query records a context stamp and re-checks
 * it after every await, treating any change as a cancellation. Session, host and language events
 * invalidate shown answers, and `DisposeAsync` unhooks those events and releases the runtime only
 * if this instance created it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Linq;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;
using ResinDrareDex.LocalAI;

namespace PelbeTor.App.ViewModels;

public sealed class LocalAssistantViewModel : ObservableObject, IAsyncDisposable
{
    private readonly MainViewModel _host;
    private readonly SpectrumRegionSession _session;
    /// <summary>
    /// Runtime that checks availability and runs inference; it is either passed in by the caller or
    /// built in the constructor.
    /// </summary>
    private readonly AssistantRuntime _model;
    /// <summary>
    /// True only when the constructor built `_model` itself, so `DisposeAsync` never disposes a
    /// runtime supplied from outside.
    /// </summary>
    private readonly bool _ownsModel;
    private readonly string _traceDirectory;
    private readonly Action<double?> _review;
    private readonly Action<AssistantCandidate>? _reviewReference;
    /// <summary>
    /// When set, the view model works in secondary-window mode: stamps, labels, `CanAsk` and
    /// `AskAsync` all read this snapshot instead of the host's help context.
    /// </summary>
    private readonly Func<SecondaryAdviceSnapshot>? _secondary;
    /// <summary>
    /// Created fresh by each `AskAsync` with a two-minute timeout; `CancelCommand`, `Invalidate`
    /// and `DisposeAsync` cancel it, and the `finally` block disposes it and sets it to null.
    /// </summary>
    private CancellationTokenSource? _cancel;
    private bool _busy, _disposed;
    /// <summary>
    /// Counts completed secondary-window answers, shown as "#n" in the status line.
    /// </summary>
    private int _answers;
    private AssistantCandidateView? _candidate;
    private string _question = "", _status = "", _provenance = "", _answerText = "";

    // Hechos observables de la última comprobación; no son conocimiento interno del LLM.
    private string _modelState = "unchecked", _usedModelId = "";
    /// <summary>
    /// Stamp of the query last started; null means nothing is shown that could go stale, so
    /// `CheckContext` has nothing to compare.
    /// </summary>
    private string? _activeStamp;

    public double? FocusPpm { get; private set; }
    public ObservableCollection<AssistantEvidenceView> Evidence { get; } = new();
    public ObservableCollection<AssistantCandidateView> Candidates { get; } = new();
    public AsyncRelayCommand AskCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand ReviewCommand { get; }

    /// <summary>
    /// Raises can-execute changes on all three commands, because `CanAsk` (Ask and Review) and
    /// `Busy` (Cancel) decide whether they run.
    /// </summary>
    public bool Busy { get => _busy; private set { if (SetProperty(ref _busy, value)) { OnPropertyChanged(nameof(CanAsk)); AskCommand.RaiseCanExecuteChanged(); CancelCommand.RaiseCanExecuteChanged(); ReviewCommand.RaiseCanExecuteChanged(); } } }
    /// <summary>
    /// Calls the secondary snapshot on every evaluation, so a busy secondary window blocks asking
    /// just as a busy host does.
    /// </summary>
    public bool CanAsk => !Busy && !_host.IsBusy && !_disposed && _secondary?.Invoke().Busy != true;
    /// <summary>
    /// Any edit to the question discards the current answer, because the shown evidence was chosen
    /// for the old wording.
    /// </summary>
    public string Question { get => _question; set { if (SetProperty(ref _question, value ?? "")) { Invalidate(); OnPropertyChanged(nameof(ModeLabel)); OnPropertyChanged(nameof(RoleHint)); } } }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public string Provenance { get => _provenance; private set => SetProperty(ref _provenance, value); }

    public string AnswerText { get => _answerText; private set { if (SetProperty(ref _answerText, value)) OnPropertyChanged(nameof(HasAnswer)); } }
    public bool HasAnswer => !string.IsNullOrWhiteSpace(AnswerText);
    /// <summary>
    /// In main mode it appends the focus shift with up to four decimals, for example 1.23456
    /// becomes " · δ 1.2346 ppm" and 7.2 stays "7.2".
    /// </summary>
    public string ContextLabel => _secondary?.Invoke().Identity ?? (_host.CreateScientificHelpContext().Identity + (FocusPpm is { } f ? " · δ " + f.ToString("0.####", UiText.Culture) + " ppm" : ""));
    public string ProfileLabel => _host.HelpComputeProfile == "advanced" ? L("Avanzado · hasta 8 hilos CPU", "Advanced · up to 8 CPU threads") : L("Ligero · hasta 4 hilos CPU", "Light · up to 4 CPU threads");
    public bool ShowCandidates => _secondary is null;
    /// <summary>
    /// True only while the fine-tuned weights are not approved and either the secondary surface is
    /// the impurity catalogue or the question retrieves impurity guidance; it is recomputed on
    /// every read.
    /// </summary>
    private bool ImpurityDocumentaryMode => !ImpurityReleasePolicy.FineTunedWeightsApproved && (_secondary?.Invoke().Surface == "impurity-catalogue" || ImpurityGuidance.Retrieve(Question, UiText.Language).Length > 0);

    // ── Interfaz descriptiva: verifica si el modelo se comprueba realmente o sólo hay ayuda documental.
    public string ModeLabel {
        get {
            // The impurity documentary mode overrides every model state, so the label never claims
            // inference for those questions.
            if (ImpurityDocumentaryMode) return ImpurityReleasePolicy.Explanation(UiText.Language);
            return _modelState switch {
                "checking" => L("Beatrix · comprobando el modelo y las guías locales…", "Beatrix · checking the local model and guidance…"),
                "inference" => L("Beatrix · inferencia local en curso · ", "Beatrix · local inference running · ") + _usedModelId,
                "completed" => L("Beatrix · respuesta con inferencia local · ", "Beatrix · answer with local inference · ") + _usedModelId,
                "documentary" => L("Beatrix · documentación local · sin inferencia", "Beatrix · local documentation · no inference"),
                "cancelled" => L("Beatrix · consulta cancelada", "Beatrix · request cancelled"),
                _ when !_model.IsInstalled => L("Beatrix · documentación local · modelo no instalado", "Beatrix · local documentation · model not installed"),
                _ => L("Beatrix · modo local · comprobación pendiente de la consulta", "Beatrix · local mode · checked when you ask")
            };
        }
    }

    /// <summary>
    /// Picks one of three role texts: impurity documentary mode first, then main-window mode, then
    /// the secondary-window text.
    /// </summary>
    public string RoleHint => ImpurityDocumentaryMode
        ? L("Las candidatas se obtienen de ventanas bibliográficas del mismo núcleo y disolvente. Revise las señales compañeras; no son identidades confirmadas. No se usan los pesos rechazados ni se cambian resultados.", "Candidates come from documentary windows for the same nucleus and solvent. Check companion signals; identities are not confirmed. Rejected weights are not used and results are unchanged.")
        : _secondary is null
            ? L("Las candidatas proceden del pico observado y del catálogo: son las mismas que en el ratón y el selector. El LLM selecciona documentación; su omisión no descarta candidatas. No confirma identidades ni modifica resultados.", "Candidates come from the observed peak and catalogue: the same as in hover and the selector. The LLM selects documentation; omission does not reject candidates. No identities are confirmed or results changed.")
            : L("Ayuda ligada a esta ventana. Los hechos proceden del diagnóstico o la selección visible; no son generados por IA. La documentación se muestra desde sus fuentes. No modifica cálculos, asignaciones ni requisitos científicos.", "Advice scoped to this window. Facts come from the diagnosis or visible selection; they are not AI generated. Documentation is displayed from its sources. No calculations, assignments or scientific requirements are modified.");

    /// <summary>
    /// Review availability depends on the selected candidate, so the command is re-queried whenever
    /// the selection changes.
    /// </summary>
    public AssistantCandidateView? SelectedCandidate { get => _candidate; set { if (SetProperty(ref _candidate, value)) ReviewCommand.RaiseCanExecuteChanged(); } }

    /// <summary>
    /// Any language code other than "es" gets the English text.
    /// </summary>
    private static string L(string es, string en) => UiText.Language == "es" ? es : en;

    /// <summary>
    /// Sets the state and the model id together and refreshes `ModeLabel`; when no id is given it
    /// resets to empty, so an earlier model name does not remain in the label.
    /// </summary>
    private void ModelState(string state, string modelId = "")
    {
        _modelState = state;
        _usedModelId = modelId;
        OnPropertyChanged(nameof(ModeLabel));
    }

    /// <summary>
    /// Returns an empty string unless the answer used the document index or adapted current
    /// guidance; each case adds its own lines starting with a newline.
    /// </summary>
    private static string CompatibilityProvenance(LocalAssistantAnswer answer)
        => (answer.EvidenceMode == "document-index" ? "\n" + L("Selección mediante índice de fuentes; se muestra el texto completo de las fuentes.", "Selection through a source index; the complete source text is displayed.") : "") + (answer.CurrentGuidanceAdapted ? "\n" + L("Compatibilidad con las guías actuales evaluada · SHA-256 ", "Compatibility with current guidance evaluated · SHA-256 ") + answer.CompatibilitySha256 + "\n" + L("Guías de ejecución SHA-256 ", "Runtime guidance SHA-256 ") + answer.RuntimeKnowledgeSha256 : "");

    /// <summary>
    /// Checks availability before asking, and turns a "not ready" result into an exception that
    /// callers treat as a fallback to documentation; the token is checked after each await so a
    /// cancel is not overwritten by a later state.
    /// </summary>
    private async Task<LocalAssistantAnswer> InferAsync(AssistantInput input, CancellationToken token)
    {
        var availability = await _model.InspectAvailabilityAsync(input, token);
        token.ThrowIfCancellationRequested();
        if (!availability.Ready) throw new InvalidDataException(availability.Reason);
        ModelState("inference", availability.ModelId);
        // The second argument is true only for the "advanced" compute profile; the other profiles
        // run as light.
        var answer = await _model.AskAsync(input, _host.HelpComputeProfile == "advanced", false, token);
        token.ThrowIfCancellationRequested();
        ModelState("completed", answer.ModelId);
        return answer;
    }

    public LocalAssistantViewModel(MainViewModel host, SpectrumRegionSession session, Action<double?> review, string? modelDirectory = null, string? traceDirectory = null, AssistantRuntime? runtime = null, Action<AssistantCandidate>? reviewReference = null, Func<SecondaryAdviceSnapshot>? secondary = null)
    {
        _host = host; _session = session; _review = review; _reviewReference = reviewReference; _secondary = secondary;
        // A null runtime means this instance builds and owns one at the default model folder.
        _ownsModel = runtime is null;
        _model = runtime ?? new AssistantRuntime(modelDirectory ?? Path.Combine(AppContext.BaseDirectory, "Models", "beatrix-qwen3-0.6b-v8-q8"));
        _traceDirectory = traceDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ResinDrareDex", "AssistantLogs");
        AskCommand = new(async _ => await AskAsync(), _ => CanAsk);
        CancelCommand = new(_ => _cancel?.Cancel(), _ => Busy);
        // `CheckContext` runs first, so a stale selection is cleared and nothing is reviewed;
        // candidates with a reference definition go to the reference handler, others to `_review`
        // at their first observed shift, and the command is disabled when a reference candidate
        // has no handler.
        ReviewCommand = new(_ => { CheckContext(); var candidate = SelectedCandidate?.Candidate; if (candidate is not null) { if (ReferenceGuidance.Definition(candidate) is not null) _reviewReference?.Invoke(candidate); else _review(candidate.ObservedPpm.FirstOrDefault()); } }, _ => CanAsk && SelectedCandidate?.Candidate.ObservedPpm.Length > 0 && (ReferenceGuidance.Definition(SelectedCandidate.Candidate) is null || _reviewReference is not null));
        // These three handlers are removed in `DisposeAsync`, so the view model does not keep
        // receiving events after disposal.
        _session.Invalidated += ContextChanged;
        _host.PropertyChanged += HostChanged;
        UiText.LanguageChanged += ContextChanged;
        Status = _secondary is null
            ? L("Modelo local ajustado · piloto de ayuda, no identificación validada.", "Fine-tuned local model · assistance pilot, not validated identification.")
            : L("Beatrix · ayuda de esta ventana · sólo lectura.", "Beatrix · advice for this window · read only.");
    }

    /// <summary>
    /// Sets a focus shift and pre-fills a question without asking; the user must still press Ask.
    /// </summary>
    public void SetFocus(double? ppm)
    {
        // `Invalidate` runs before the question changes because the `Question` setter invalidates
        // only when the text actually differs.
        FocusPpm = ppm;
        Invalidate();
        OnPropertyChanged(nameof(ContextLabel));
        // Sugerencia automática: el usuario la revisa y el ejecutor exige pulsar Consultar
        Question = _host.CurrentPageIndex == 2
            ? L("Sugiere posibles referencias internas y disolventes observados; explica las comprobaciones pendientes.", "Suggest possible observed internal standards and solvents; explain pending checks.")
            : ppm is null
                ? ""
                : L("¿Qué grupos o moléculas son candidatos en esta región? Explica los límites de la asignación.", "Which groups or molecules are candidates in this region? Explain assignment limitations.");
    }

    /// <summary>
    /// Builds a string that changes whenever anything the answer depends on changes, so comparing
    /// two stamps detects a stale context.
    /// </summary>
    private string Stamp()
    {
        // In secondary mode the snapshot key plus the language is enough; in main mode the stamp
        // is a JSON snapshot of the help context, configuration key, language and focus.
        if (_secondary is not null)
            return _secondary().Key + "|" + UiText.Language;
        var c = _host.CreateScientificHelpContext();
        return JsonSerializer.Serialize(new { c.Identity, c.SpectrumExperiment, c.CurrentPageIndex, c.HasSpectrum, c.Busy, c.ResultIdentity, c.ResultMatchesConfiguration, c.ConvectionSummary, cfg = ScientificHelpEngine.ConfigurationKey(c.Sample, c.Settings), lang = UiText.Language, FocusPpm }, ScientificHelpEngine.SnapshotOptions);
    }

    /// <summary>
    /// Runs one query, writing all results into the bindable properties; any cancellation, timeout
    /// or context change clears them in the cancel handler instead of leaving a partial answer.
    /// </summary>
    public async Task AskAsync()
    {
        // A second call while busy, disposed or blocked by the host simply returns.
        if (!CanAsk) return;
        _cancel = new(TimeSpan.FromMinutes(2));
        var token = _cancel.Token;
        // Results are cleared before the query so no earlier answer stays visible while this one
        // runs.
        Evidence.Clear(); Candidates.Clear(); SelectedCandidate = null; Provenance = ""; AnswerText = "";
        Status = _secondary is null ? L("Consultando el modelo local… Puede cancelar. No se envían datos.", "Asking the local model… You can cancel. No data are uploaded.") : L("Preparando el contexto y las fuentes de esta ventana…", "Preparing this window's context and sources…");
        Busy = true;
        // Starts in "documentary" when no inference can happen (impurity mode or no installed
        // model), otherwise in "checking".
        ModelState(ImpurityDocumentaryMode || !_model.IsInstalled ? "documentary" : "checking");
        var stamp = Stamp();
        // The stamp is stored before any await so `CheckContext` can invalidate this query if the
        // context moves while it runs.
        _activeStamp = stamp;
        try
        {
            // Yields at background priority so the busy state and cleared panels render before
            // work starts; the stamp is compared again afterwards because events may have run
            // during the yield.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            token.ThrowIfCancellationRequested();
            // A context change is reported as a cancellation so it reaches the same cleanup
            // handler as a user cancel.
            if (stamp != Stamp()) throw new OperationCanceledException("Window context changed", token);
            if (_secondary is not null)
            {
                // Secondary-window path: computed window facts first, then rule-based answer
                // documents, optionally narrowed by the model.
                var context = _secondary();
                if (context.Busy) throw new OperationCanceledException("Window is busy", token);
                // Avoids printing the summary twice when the detail already begins with it.
                Evidence.Add(new("WINDOW_COMPUTED", L("Ventana actual · hechos y estado, no generados por IA", "Current window · facts and state, not AI generated"), context.Detail.StartsWith(context.Summary, StringComparison.Ordinal) ? context.Detail : context.Summary + "\n\n" + context.Detail, context.Identity));
                var answer = SecondaryQuestions.Answer(context, Question, UiText.Language);
                AnswerText = answer.Text;
                var docs = answer.Documents;
                // Impurity-only document sets never reach the model while the weights are not
                // approved.
                if (ImpurityReleasePolicy.DocumentaryOnly(docs)) { ModelState("documentary"); Provenance = ImpurityReleasePolicy.Explanation(UiText.Language) + " · SHA-256 " + ImpurityGuidance.Sha256; }
                else if (_model.IsInstalled)
                {
                    // Secondary input carries no candidates; the model only selects among the
                    // supplied documents.
                    var input = new AssistantInput(UiText.Language, Question, "Read-only secondary window: " + context.Surface + ". Select supplied documentation only; no scientific decisions.", docs, []);
                    // The model's evidence ids are mapped back to the supplied documents, so only
                    // source text is shown, never generated text; the stamp is checked again after
                    // inference.
                    try { var llm = await InferAsync(input, token); token.ThrowIfCancellationRequested(); if (stamp != Stamp()) throw new OperationCanceledException("Window context changed", token); docs = llm.Selection.EvidenceIds.Select(id => docs.Single(d => d.Id == id)).ToArray(); Provenance = llm.ModelId + " · SHA-256 " + llm.ModelSha256 + CompatibilityProvenance(llm); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { ModelState("documentary"); Provenance = L("Modelo no disponible; documentación local sin inferencia. Motivo: ", "Model unavailable; local documentation without inference. Reason: ") + ex.Message; }
                }
                else Provenance = L("Documentación local; modelo no instalado.", "Local documentation; model not installed.");
                if (stamp != Stamp()) throw new OperationCanceledException("Window context changed", token);
                // Answer documents come first and model-selected ones after, with duplicates by id
                // removed, so a document the model skipped is still listed.
                docs = answer.Documents.Concat(docs).DistinctBy(d => d.Id).ToArray();
                foreach (var d in docs) Evidence.Add(new(d.Id, d.Title, d.Text, d.Source));
                Provenance += "\n" + L("Las fuentes recuperadas se conservan aunque el modelo no las priorice.", "Retrieved sources are retained even when the model does not prioritise them.");
                Provenance += "\nContext SHA-256 " + context.Key;
                // Completion counter and local time are appended, so repeated answers can be told
                // apart.
                Status = L("Consulta completada", "Question answered") + " #" + (++_answers) + " · " + DateTime.Now.ToString("HH:mm:ss") + L(" · Respuesta documental vinculada a su pregunta. No modifica resultados.", " · Documentary answer linked to your question. No results changed.");
            }
            else if (ConvectionGuidance.IsQuestion(Question) && !_model.IsInstalled)
            {
                var helpContext = _host.CreateScientificHelpContext();
                if (helpContext.ConvectionSummary is { } convection) Evidence.Add(new("FLOW_COMPUTED", L("Diagnóstico calculado · no generado por IA", "Computed diagnosis · not AI generated"), convection, "resinatonce.flow.v6"));
                // The retrieved convection documents are always joined by the "FLOW_safety"
                // document, deduplicated by id.
                foreach (var d in ConvectionGuidance.Retrieve(Question, UiText.Language).Concat(ConvectionGuidance.Documents(UiText.Language).Where(d => d.Id == "FLOW_safety")).DistinctBy(d => d.Id))
                    Evidence.Add(new(d.Id, d.Title, d.Text, d.Source));
                // Wraps the help context in a synthetic "convection" snapshot so the same
                // rule-based answerer as the secondary windows can be reused; a missing summary
                // becomes a generic review note.
                var convectionAnswer = SecondaryQuestions.Answer(new SecondaryAdviceSnapshot("convection", helpContext.Identity, helpContext.ConvectionSummary ?? L("Consulte las fuentes y las condiciones antes de interpretar el diagnóstico.", "Review sources and conditions before interpreting the diagnosis."), "", ConvectionGuidance.Documents(UiText.Language), false, true), Question, UiText.Language);
                AnswerText = convectionAnswer.Text;
                Status = L("Beatrix · diagnóstico calculado, reglas y bibliografía. Modelo local no instalado; esta respuesta no usa inferencia ni autoriza correcciones.", "Beatrix · computed diagnosis, rules and literature. Local model is not installed; this response uses no inference and authorizes no corrections.");
                Provenance = "beatrix.convection.v12 · SHA-256 " + ConvectionGuidance.Sha256;
                // Returns early, so this path writes no trace file; the `finally` block still
                // clears `Busy`.
                return;
            }
            else
            {
                var helpContext = _host.CreateScientificHelpContext();
                // Method questions that do not request an assignment skip loading the region, so
                // no peak candidates are built for them.
                var region = InversionGuidance.IsMethodQuestion(Question) && !LocalAssistantContract.RequestsAssignment(Question) ? null : await _session.GetAsync();
                token.ThrowIfCancellationRequested();
                AssistantInput input = LocalAssistantContract.Build(Question, UiText.Language, helpContext, region?.Scan, FocusPpm, region?.References);
                // Cambio invisible de contexto: no se envía al LLM, no se muestra y no puede quedar obsoleta.
                if (stamp != Stamp() || (region is not null && !_session.IsCurrent(region))) throw new OperationCanceledException("Changed context", token);
                // Catalogue regions get their full region detail; other candidates show their
                // shifts joined by " / " with their source and a review warning.
                foreach (var c in input.Candidates) Candidates.Add(new(c, c.Title, StructuralRegions.Corpus?.Regions.Any(r => r.Id == c.Id) == true ? RegionAdvicePresentation.Detail(c, region?.Scan) : $"δ {string.Join(" / ", c.ObservedPpm.Select(p => p.ToString("0.####", UiText.Culture)))} ppm · {c.Source}\n" + L("Posible referencia; revisar identidad, matriz y atenuación antes de asignar.", "Possible standard; review identity, matrix and attenuation before assigning.")));
                SelectedCandidate = Candidates.FirstOrDefault();
                // Candidates and their summary are shown before inference, so the list is visible
                // while the model runs and the model cannot change it.
                AnswerText = CandidateSummary();
                Status = Candidates.Count > 0 ? L("Candidatas del espectro disponibles. Consultando documentación; la IA no cambia esta lista.", "Spectrum candidates available. Consulting documentation; AI does not change this list.") : Status;
                var impurityOnly = ImpurityReleasePolicy.DocumentaryOnly(input.Evidence);
                LocalAssistantAnswer? answer = null; string? modelFailure = null;
                if (!impurityOnly && _model.IsInstalled) try
                {
                    var raw = await InferAsync(input, token);
                    // The model's raw JSON is validated against the same input, so only ids
                    // present in the input survive.
                    answer = raw with { Selection = LocalAssistantContract.Validate(raw.RawJson, input) };
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { ModelState("documentary"); modelFailure = ex.Message; }
                // Without a model answer, up to `MaximumIds` evidence and candidate ids are taken
                // in input order; with no evidence and no candidates the status is
                // "insufficient_evidence", otherwise "review".
                var selected = answer?.Selection ?? new(input.Evidence.Take(LocalAssistantContract.MaximumIds).Select(d => d.Id).ToArray(), input.Candidates.Take(LocalAssistantContract.MaximumIds).Select(c => c.Id).ToArray(), input.Evidence.Count + input.Candidates.Count > 0 ? "review" : "insufficient_evidence");
                if (answer is null) ModelState("documentary");
                // The chosen selection is serialized and validated again, so model output and the
                // fallback pass through the same checks.
                var selection = LocalAssistantContract.Validate(JsonSerializer.Serialize(selected, LocalAssistantContract.JsonOptions), input);
                token.ThrowIfCancellationRequested();
                if (stamp != Stamp() || (region is not null && !_session.IsCurrent(region))) throw new OperationCanceledException("Changed context", token);
                // When the model answered with status "review", every retrieved document is kept;
                // otherwise only the selected ids are resolved back to input evidence.
                foreach (var d in answer is not null && selection.Status == "review" ? input.Evidence : selection.EvidenceIds.Select(id => input.Evidence.Single(d => d.Id == id))) Evidence.Add(new(d.Id, d.Title, d.Text, L("Fuente: ", "Source: ") + d.Source));
                SelectedCandidate = Candidates.FirstOrDefault();
                // The candidate summary wins when there are candidates; otherwise the first two
                // evidence items are quoted, and with none a "not enough documentation" note is
                // shown.
                AnswerText = Candidates.Count > 0
                    ? CandidateSummary()
                    : Evidence.Count > 0
                        ? L("Documentación seleccionada para su pregunta:\n\n", "Documentation selected for your question:\n\n") + string.Join("\n\n", Evidence.Take(2).Select(e => e.Title + "\n" + e.Text))
                        : L("No hay documentación suficiente para responder con fiabilidad.", "There is not enough documentation to answer reliably.");
                // Status priority: candidates, then insufficient evidence, then impurity rules,
                // then no inference, then the model proposal.
                Status = Candidates.Count > 0
                    ? L("Candidatas documentadas del pico; no son identificaciones. La selección del LLM no elimina coincidencias del espectro.", "Documented peak candidates, not identifications. LLM selection does not remove spectral matches.")
                    : selection.Status == "insufficient_evidence"
                        ? L("No hay evidencia suficiente en los documentos y candidatas recuperados. Concrete la pregunta o revise el selector.", "Insufficient evidence in the retrieved documents and candidates. Refine the question or inspect the selector.")
                        : impurityOnly ? L("Posibilidades bibliográficas por reglas; no confirma identidad ni cambia resultados.", "Rule-based bibliographic possibilities; no identity confirmation or result changes.")
                        : answer is null ? L("Documentación local vinculada a su pregunta; esta respuesta no usa inferencia.", "Local documentation linked to your question; this answer uses no inference.")
                        : L("Propuesta del LLM; texto documental verificado por identificador. No confirma identidad ni cambia resultados.", "LLM proposal; source text resolved by identifier. No identity confirmation or result changes.");
                // A model answer reports its model, threads, time, prompt tokens and hash;
                // otherwise the rule source and the catalogue hash are reported.
                Provenance = answer is not null
                    ? $"{answer.ModelId} · CPU {answer.Threads} · {answer.ElapsedSeconds:0.0} s · {answer.PromptTokens} tokens\nSHA-256 {answer.ModelSha256}"
                    : (impurityOnly ? ImpurityReleasePolicy.Explanation(UiText.Language) : L("Reglas y documentación locales; sin inferencia LLM.", "Local rules and documentation; no LLM inference.")) + "\nCatalogue SHA-256 " + StructuralRegions.Corpus?.Sha256;
                if (answer is not null)
                    Provenance += CompatibilityProvenance(answer);
                if (answer is not null && selection.Status == "review")
                    Provenance += "\n" + L("Las fuentes recuperadas se conservan aunque el modelo no las priorice.", "Retrieved sources are retained even when the model does not prioritise them.");
                if (modelFailure is not null) Provenance += "\n" + L("Modelo no disponible; se conserva la evidencia: ", "Model unavailable; evidence retained: ") + modelFailure;
                // Each trace file name joins a UTC timestamp to a GUID so names do not collide;
                // the path is shown only if the context is unchanged and the query was not
                // cancelled.
                try { Directory.CreateDirectory(_traceDirectory); var path = Path.Combine(_traceDirectory, DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".json"); await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new { schema = "resinatonce.local-assistant.v1", utc = DateTime.UtcNow, context = helpContext.Identity, answer, impurity_only = impurityOnly, fallback = modelFailure, selection, advice_schema = "resinatonce.spectral-advice.v1", candidates = input.Candidates.Select(c => c.Id), candidate_ids = answer?.Selection.CandidateIds, focus_ppm = FocusPpm, peak_picking_changed = false, integration_changed = false, inversion_corpus_sha256 = InversionGuidance.Sha256, reference_corpus_sha256 = ReferenceGuidance.Sha256, flow_corpus = region?.Scan.CorpusSha256, flow_spectrum = region?.Scan.SpectrumSha256 }, new JsonSerializerOptions(LocalAssistantContract.JsonOptions) { WriteIndented = true })); if (stamp == Stamp() && !token.IsCancellationRequested) Provenance += "\n" + L("Traza: ", "Trace: ") + path; }
                catch (IOException ex) { Status += "\n" + L("No se pudo guardar la traza: ", "Trace could not be saved: ") + ex.Message; }
            }
        }
        catch (OperationCanceledException)
        {
            // Clears every result so no proposal from a changed context stays on screen.
            ModelState("cancelled");
            AnswerText = ""; Evidence.Clear(); Candidates.Clear(); SelectedCandidate = null; Provenance = "";
            Status = L("Consulta cancelada o contexto cambiado. No se conserva una propuesta obsoleta.", "Request cancelled or context changed. No stale proposal is retained.");
        }
        catch (Exception ex)
        { ModelState("documentary"); AnswerText = ""; Evidence.Clear(); Candidates.Clear(); SelectedCandidate = null; Status = L("IA local no disponible para esta consulta: ", "Local AI unavailable for this request: ") + ex.Message; }
        finally { Busy = false; _cancel.Dispose(); _cancel = null; }
    }
    /// <summary>
    /// Returns an empty string when there are no candidates; "weak_feature" candidates are marked
    /// as weak signals.
    /// </summary>
    private string CandidateSummary() => Candidates.Count == 0 ? "" : L("Posibilidades compatibles con el pico observado:\n", "Possibilities compatible with the observed peak:\n") + string.Join("\n", Candidates.Select(c => "• " + c.Title + (c.Candidate.State == "weak_feature" ? L(" · señal débil", " · weak signal") : ""))) + "\n\n" + L("Revise las señales compañeras y las fuentes de cada candidata. Una coincidencia de ppm no identifica una molécula; no se asigna ni cambia ningún resultado.", "Review each candidate's companion signals and sources. A ppm match does not identify a molecule; no assignment or result is changed.");
    /// <summary>
    /// Cancels any running query and clears all results; the stamp is set to null so `CheckContext`
    /// does not invalidate again.
    /// </summary>
    public void Invalidate()
    {
        _activeStamp = null;
        ModelState("unchecked"); _cancel?.Cancel(); AnswerText = ""; Evidence.Clear(); Candidates.Clear(); SelectedCandidate = null; Provenance = ""; Status = L("El contexto o la pregunta han cambiado. Pulse Consultar para una nueva propuesta.", "Context or question changed. Click Ask for a new proposal.");
    }
    /// <summary>
    /// Invalidates only when a query was started and its stamp no longer matches, so simply
    /// refreshing labels does not clear fresh results.
    /// </summary>
    public void CheckContext()
    {
        if (!_disposed && _activeStamp is not null && _activeStamp != Stamp()) Invalidate();
        if (!_disposed) OnPropertyChanged(nameof(ContextLabel));
        if (!_disposed) { OnPropertyChanged(nameof(CanAsk)); AskCommand.RaiseCanExecuteChanged(); }
    }
    /// <summary>
    /// Session invalidation and language changes both make shown results and every label stale.
    /// </summary>
    private void ContextChanged(object? sender, EventArgs e) { Invalidate(); OnPropertyChanged(nameof(ContextLabel)); OnPropertyChanged(nameof(ProfileLabel)); OnPropertyChanged(nameof(ModeLabel)); OnPropertyChanged(nameof(RoleHint)); OnPropertyChanged(nameof(CanAsk)); AskCommand.RaiseCanExecuteChanged(); }
    /// <summary>
    /// In secondary mode every host change is checked against the snapshot stamp; in main mode
    /// cursor movement is ignored, so moving over the plot does not clear answers.
    /// </summary>
    private void HostChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_secondary is not null) { CheckContext(); OnPropertyChanged(nameof(CanAsk)); AskCommand.RaiseCanExecuteChanged(); return; }
        if (e.PropertyName is nameof(MainViewModel.CursorIndex) or nameof(MainViewModel.CursorLabel) or nameof(MainViewModel.CursorPpm) or nameof(MainViewModel.CursorIntensity)) return;
        OnPropertyChanged(nameof(ContextLabel)); OnPropertyChanged(nameof(ProfileLabel)); CheckContext(); OnPropertyChanged(nameof(CanAsk)); AskCommand.RaiseCanExecuteChanged();
    }
    public async ValueTask DisposeAsync()
    {
        // Repeated calls return immediately; a running query is cancelled and all event handlers
        // are removed before the runtime is released.
        if (_disposed) return; _disposed = true; _cancel?.Cancel(); _session.Invalidated -= ContextChanged; _host.PropertyChanged -= HostChanged; UiText.LanguageChanged -= ContextChanged;
        if (_ownsModel) await _model.DisposeAsync();
    }
}
