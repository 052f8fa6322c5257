/*
 * Builds a help pane from a snapshot of application state. Rule findings, research recommendations
 * and a searchable article list come from that snapshot, and a separate structural-region scan of
 * the loaded spectrum sits beside them. Refresh pulls a context from the injected delegate and can
 * skip work when its serialized key is unchanged. Otherwise it rebuilds findings, then
 * recommendations, then the article list through Search. Region results are thrown away whenever
 * the region context key changes or the app is busy. Scans run on a background task, and a request
 * counter discards results that arrive after the state moved on.
 */
using System.Collections.ObjectModel;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelbeTor.App.ViewModels;

/// <summary>
/// Every user-visible string is built at read time through L, so change notifications must be
/// raised again after a language switch for bound text to follow.
/// </summary>
public sealed class LiveHelpViewModel : ObservableObject
{
    /// <summary>
    /// Called on every Refresh; if it throws, Refresh clears the findings and recommendations and
    /// reports the error in Status.
    /// </summary>
    readonly Func<ScientificHelpContext> _snapshot;
    /// <summary>
    /// Persists a profile choice; ProfileCode only adopts the new value after this returns without
    /// throwing.
    /// </summary>
    readonly Action<string> _saveProfile;
    /// <summary>
    /// Receives a page index, and NavigateCommand only forwards indices 0 through 6.
    /// </summary>
    readonly Action<int> _navigate;
    /// <summary>
    /// Normalized in the constructor, so it is always "light" or "advanced".
    /// </summary>
    string _profile;
    HelpArticleView? _selectedArticle;
    int _tab;
    /// <summary>
    /// Last context that evaluated without error; null after a failed Refresh, which leaves
    /// recommendations empty and makes ExportSnapshot throw.
    /// </summary>
    ScientificHelpContext? _context;
    /// <summary>
    /// JSON key of the last evaluated context; reset to null on failure so the next Refresh(true)
    /// evaluates again.
    /// </summary>
    string? _lastContextKey;
    /// <summary>
    /// Data root the current family choice belongs to; when Refresh sees a different root, the
    /// family resets to "unknown".
    /// </summary>
    string? _familyScope;
    /// <summary>
    /// Optional source of spectrum, experiment and context for region scans; when null, every scan
    /// fails with the "load the active ramp spectrum" message.
    /// </summary>
    Func<(SpectrumData? Spectrum, NumericExperimentInfo? Experiment, string Context)>? _regionSnapshot;
    /// <summary>
    /// Set together with _regionSpectrum by a finished scan or LoadRegionScan, and cleared together
    /// by ClearRegions.
    /// </summary>
    RegionScan? _regionScan;
    SpectrumData? _regionSpectrum;
    RegionView? _selectedRegion;
    /// <summary>
    /// Key built from identity, experiment number, process number, spectrum flag, nucleus, solvent
    /// and temperature; any difference clears the regions.
    /// </summary>
    string? _regionContext;
    bool _includeLab;
    /// <summary>
    /// Point of interest in ppm; null means no point, and non-finite values are treated like null
    /// by the plot members.
    /// </summary>
    double? _regionFocusPpm;
    bool _nearRegionOnly;
    bool _browsingRegionDocumentation;
    /// <summary>
    /// Generation counter raised by ClearRegions and LoadRegionScan; a scan captures it before
    /// awaiting and drops its result if it has changed.
    /// </summary>
    int _regionRequest;
    bool _regionBusy;

    /// <summary>
    /// Spanish only when the language code is exactly "es"; every other code gets English.
    /// </summary>
    string L(string es, string en) => UiText.Language == "es" ? es : en;
    public string EngineLabel => L("Local · reglas y documentos · sin LLM", "Local · rules and documents · no LLM");
    public string ContextIdentity { get => _identity; private set => SetProperty(ref _identity, value); }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    /// <summary>
    /// Null becomes empty and input is cut to 500 characters, so pasting 600 characters stores the
    /// first 500; Search runs only when the stored value actually changed.
    /// </summary>
    public string Query
    {
        get => _query;
        set
        {
            value ??= "";
            if (SetProperty(ref _query, value.Length > 500 ? value[..500] : value)) Search();
        }
    }
    public int TabIndex { get => _tab; set => SetProperty(ref _tab, value); }
    public HelpArticleView? SelectedArticle { get => _selectedArticle; set => SetProperty(ref _selectedArticle, value); }

    /// <summary>
    /// Only "light" or "advanced" are accepted, and other values are ignored. The value is saved
    /// before it is adopted. If saving throws, the old value stays and the notification is still
    /// raised so a bound control snaps back to it.
    /// </summary>
    public string ProfileCode
    {
        get => _profile;
        set
        {
            if (value == _profile || value is not ("light" or "advanced")) return;
            try { _saveProfile(value); _profile = value; OnPropertyChanged(nameof(ProfileCode)); OnPropertyChanged(nameof(ProfileNote)); }
            catch (Exception ex) { Status = L("No se pudo guardar el perfil: ", "Could not save profile: ") + ex.Message; OnPropertyChanged(nameof(ProfileCode)); }
        }
    }

    public string ProfileNote => L("Mismo modelo piloto. Consultas manuales: hasta 4/8 hilos CPU (Ligero/Avanzado). Sugerencias de fondo: 1/2 hilos, con pausa y prioridad manual. Esta ayuda por reglas no necesita modelo ni GPU.", "Same pilot model. Manual questions: up to 4/8 CPU threads (Light/Advanced). Background suggestions: 1/2 threads, with pause and manual priority. Rule-based help needs no model or GPU.");
    public string SearchNote => L("Búsqueda local por palabras; no es un chat ni identificación química. Consulte fuente y condiciones.", "Local keyword search; not a chat or chemical identification. Check source and conditions.");
    public ObservableCollection<HelpFindingView> Findings { get; } = new();
    public ObservableCollection<HelpArticleView> Articles { get; } = new();
    public ObservableCollection<KnowledgeRecommendationView> Recommendations { get; } = new();
    /// <summary>
    /// Counts as external every source whose Kind is anything other than "local_protocol".
    /// </summary>
    public string ResearchStatus
    {
        get
        {
            if (!ResearchKnowledge.Corpus.Available) return L("Base científica no disponible; se conserva la ayuda local. ", "Research base unavailable; local help remains available. ") + ResearchKnowledge.Corpus.Error;
            var external = ResearchKnowledge.Corpus.Sources.Count(s => s.Kind != "local_protocol");
            return L($"Base científica integrada · {ResearchKnowledge.Corpus.Cards.Count} fichas · {external} fuentes externas · no validada por experto",
                     $"Integrated research base · {ResearchKnowledge.Corpus.Cards.Count} cards · {external} external sources · not expert validated");
        }
    }
    /// <summary>
    /// Display text is empty here and filled by LocalizeChoices, which the constructor calls.
    /// </summary>
    public HelpProfileOption[] Profiles { get; } = { new("light", ""), new("advanced", "") };
    /// <summary>
    /// Built once from the rule families, one option per family code.
    /// </summary>
    public HelpProfileOption[] FamilyOptions { get; } = ResearchKnowledgeRules.Families.Select(f => new HelpProfileOption(f.Code, "")).ToArray();
    public string FamilyNote => L("Familia para orientar esta consulta, no identidad detectada. Se conserva entre rampas de esta carpeta; se borra al cambiar de resina o resetear. No cambia el proyecto.", "Family topic for this consultation, not a detected identity. Retained across this folder's ramps; cleared on sample change or reset. Does not change the project.");
    /// <summary>
    /// Empty whenever at least one recommendation exists; UpdateRecommendations raises its
    /// notification after rebuilding the list.
    /// </summary>
    public string NoRecommendations => Recommendations.Count == 0
        ? L("Cargue una rampa para obtener lecturas aplicables. Durante una operación no se interpreta un estado parcial. La biblioteca puede consultarse sin muestra.", "Load a ramp for applicable reading. Partial state is not interpreted during operations. You can browse the library without a sample.") : "";
    /// <summary>
    /// Rewrites Display on the existing option objects, so bound lists keep the same items and only
    /// their captions change; Single throws if a code matches zero or several families.
    /// </summary>
    void LocalizeChoices()
    {
        Profiles[0].Display = L("Ligero · equipo normal", "Light · standard computer");
        Profiles[1].Display = L("Avanzado · estación de trabajo", "Advanced · workstation");
        foreach (var option in FamilyOptions) option.Display = ResearchKnowledgeRules.Families.Single(f => f.Code == option.Code).Display(UiText.Language);
    }
    /// <summary>
    /// Codes absent from the rule families are rejected; an accepted change recomputes
    /// recommendations immediately.
    /// </summary>
    public string FamilyCode
    {
        get => _familyCode;
        set
        {
            if (value == _familyCode || !ResearchKnowledgeRules.Families.Any(f => f.Code == value)) return;
            _familyCode = value; OnPropertyChanged(nameof(FamilyCode)); UpdateRecommendations();
        }
    }
    /// <summary>
    /// Joins the rule and knowledge identifiers with the hash of each corpus so an exported or
    /// displayed state can be tied to the exact knowledge in use.
    /// </summary>
    public string Provenance => "resinatonce.help-rules.v1 · resinatonce.help-knowledge.v9\nTraining corpus SHA-256: " + ScientificHelpKnowledge.Sha256 + "\nRuntime guidance 0.41 SHA-256: " + CurrentDosyGuidance.Sha256 + "\nresinatonce.research-rules.v2 · resinatonce.research-knowledge.v2\nResearch SHA-256: " + ResearchKnowledge.Corpus.Sha256;
    public RelayCommand RefreshCommand { get; }
    public RelayCommand OpenArticleCommand { get; }
    public RelayCommand NavigateCommand { get; }
    public RelayCommand ExportCommand { get; }
    public RelayCommand OpenSourceCommand { get; }
    string _query = "", _status = "", _identity = "";
    string _familyCode = "unknown";
    string _regionStatus = "", _regionQuery = "", _regionOffset = "0";
    bool _onlyRegionMatches = true;

    /// <summary>
    /// Region commands are created first through InitializeRegions. The closing Search fills
    /// Articles before any context exists. Findings stay empty until a caller runs Refresh.
    /// </summary>
    public LiveHelpViewModel(Func<ScientificHelpContext> snapshot, Action<string> saveProfile, Action<int> navigate, string profile, Func<(SpectrumData? Spectrum, NumericExperimentInfo? Experiment, string Context)>? regionSnapshot = null)
    {
        _snapshot = snapshot; _saveProfile = saveProfile; _navigate = navigate; InitializeRegions(regionSnapshot); _profile = profile == "advanced" ? "advanced" : "light"; LocalizeChoices();
        RefreshCommand = new RelayCommand(_ => Refresh()); OpenArticleCommand = new RelayCommand(id => { if (id is string value) OpenArticle(value); });
        // Opens only URLs that ResearchKnowledge recognizes, and the same check decides
        // CanExecute; shell execution hands the URL to the system's default handler.
        OpenSourceCommand = new RelayCommand(url => { if (url is string value && ResearchKnowledge.IsKnownSourceUrl(value)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(value) { UseShellExecute = true }); }, url => url is string value && ResearchKnowledge.IsKnownSourceUrl(value));
        NavigateCommand = new RelayCommand(page => { if (page is int index && index is >= 0 and <= 6) _navigate(index); });
        // The suggested file name carries a local timestamp; any export error is shown in Status
        // rather than propagated.
        ExportCommand = new RelayCommand(_ => { var dialogue = new SaveFileDialog { FileName = "ResinDrareDex_help_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json", Filter = "Help snapshot (*.json)|*.json", Title = L("Exportar ayuda y evidencias", "Export help and evidence") }; if (dialogue.ShowDialog() == true) { try { ExportSnapshot(dialogue.FileName); } catch (Exception ex) { Status = ex.Message; } } });
        Search();
    }

    /// <summary>
    /// Evaluates the current context and, unless the key is unchanged and onlyIfChanged is set,
    /// rebuilds findings, recommendations, localized captions and articles in that order.
    /// </summary>
    public void Refresh(bool onlyIfChanged = false) {
        try {
            var context = _snapshot();
            // Results enters the key only by reference identity. A new list instance counts as a
            // change even with equal contents, while edits inside the same instance do not.
            // Language is included so switching language forces a rebuild.
            string contextKey = JsonSerializer.Serialize(new { context.Sample, context.Settings, context.Identity, context.CurrentPageIndex, context.Busy, context.HasSpectrum, context.SpectrumExperiment, context.CursorPpm, context.CursorIntensity, context.Acquisitions, context.ResultIdentity, context.ResultMatchesConfiguration, context.SelectedResultIndex, ResultsId = context.Results == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(context.Results), Language = UiText.Language }, ScientificHelpEngine.SnapshotOptions);
            // An unchanged key returns before anything is cleared, leaving the current findings
            // and selection as they are.
            if (onlyIfChanged && contextKey == _lastContextKey) return;
            // RefreshRegionContext may wipe an earlier region scan when the spectrum context
            // moved.
            _lastContextKey = contextKey; _context = context; ContextIdentity = _context.Identity; RefreshRegionContext(context);
            // Compared ignoring case. The field is assigned directly rather than through
            // FamilyCode, so the recommendation update runs once below instead of twice.
            if (!string.Equals(_familyScope, context.Sample.DataRoot, StringComparison.OrdinalIgnoreCase)) { _familyScope = context.Sample.DataRoot; _familyCode = "unknown"; OnPropertyChanged(nameof(FamilyCode)); }
            Findings.Clear();
            // Severities outside the three named ones fall to the guidance label and grey colour.
            foreach (var finding in ScientificHelpEngine.Evaluate(_context, UiText.Language))
                Findings.Add(new HelpFindingView(finding, finding.Severity switch { HelpSeverity.Blocked => L("REVISAR BLOQUEO", "REVIEW BLOCKER"), HelpSeverity.Warning => L("ADVERTENCIA", "WARNING"), HelpSeverity.Observation => L("OBSERVACIÓN", "OBSERVATION"), _ => L("GUÍA", "GUIDANCE") }, finding.Severity switch { HelpSeverity.Blocked => "#A63232", HelpSeverity.Warning => "#925300", HelpSeverity.Observation => "#116C82", _ => "#53647A" }));
            Status = L($"{Findings.Count} notas · solo lectura · no certifican el resultado", $"{Findings.Count} notes · read-only · not result certification");
            // Recommendations are built after Findings because the research rules take the current
            // findings as input. Search then rebuilds article text in the current language.
            UpdateRecommendations(); LocalizeChoices(); foreach (var name in new[] { nameof(EngineLabel), nameof(ProfileCode), nameof(ProfileNote), nameof(SearchNote), nameof(ResearchStatus), nameof(FamilyCode), nameof(FamilyNote), nameof(NoRecommendations) }) OnPropertyChanged(name); Search();
        } catch (Exception ex) { _lastContextKey = null; _context = null; Findings.Clear(); Recommendations.Clear(); OnPropertyChanged(nameof(NoRecommendations)); ContextIdentity = L("Contexto no disponible", "Context unavailable"); ClearRegions(); Status = L("No se pudo evaluar la ayuda; no se ha cambiado el análisis. ", "Help could not be evaluated; analysis is unchanged. ") + ex.Message; }
    }

    /// <summary>
    /// The body always comes from the runtime guidance text. When that text equals the article's
    /// own text, the article keeps its source. Otherwise a fixed list of runtime documents is named
    /// as the source.
    /// </summary>
    HelpArticleView View(HelpArticle article) => new(article.Id, article.Title(UiText.Language), CurrentDosyGuidance.ArticleText(article, UiText.Language), article.Text(UiText.Language) == CurrentDosyGuidance.ArticleText(article, UiText.Language) ? article.Source : "MWOSY_REFERENCE_COORDINATES_20261015.md + MWOSY_REFERENCE_COORDINATES_20261015_EN.md + LATERAL_PROJECTION_20261008.md + GAUSSIAN_DICTIONARY_20261007.md + GAUSSIAN_COMPONENTS_20261007.md + TRAIN_MF_SIGNED_V22_MIGRATION.md + DOSY_PROJECTION_0.46.1.md + DOSY_COHERENCIA_0.46.0.md + DOSY_REFERENCE_VISIBILITY_0.43.6.md + DOSY_PRESERVATION_0.43.5.md + DOSY_REFERENCES_0.43.4.md + DOSY_PROJECTION_0.43.3.md + DOSY_MF_REVISION_0.43.0.md + DOSY_METHOD_COMPARISON_0.42.0.md + DOSY_ACTIVE_MODEL_0.41.0.md · runtime documentation revision; not a new fine-tune", L("Documentación de aplicación / protocolo local", "Application documentation / local protocol"), L("Síntesis del protocolo local; no es evidencia bibliográfica independiente.", "Local-protocol summary; not independent published evidence."), Array.Empty<HelpSourceView>());
    /// <summary>
    /// Each cited source id is looked up with Single, so a card citing an id that is missing or
    /// duplicated in the corpus throws.
    /// </summary>
    HelpArticleView View(ResearchCard card) {
        var text = card.Text(UiText.Language);
        var sources = card.SourceIds.Select(id => ResearchKnowledge.Corpus.Sources.Single(s => s.Id == id)).ToArray();
        string body = text.Answer + "\n\n" + L("Condiciones: ", "Conditions: ") + text.Conditions + "\n\n" + L("Límites: ", "Limits: ") + text.Limitations + "\n\n" + L("Siguiente comprobación: ", "Next check: ") + text.NextStep;
        return new(card.Id, card.Title(UiText.Language), body, string.Join("; ", sources.Select(s => s.Id)), card.ClaimType == "local_protocol" ? L("Protocolo local, no publicación científica", "Local protocol, not a scientific publication") : L("Bibliografía / síntesis científica", "Literature / scientific synthesis"), L("Síntesis orientativa sin revisión experta; no es cita literal ni validación química. Nivel de lectura y derechos por fuente.", "Advisory summary without expert review; not a quotation or chemical validation. Reading level and rights are recorded per source."), sources.Select(s => new HelpSourceView(s.Id, s.Title, $"{s.Id} · {s.Year?.ToString() ?? "—"} · {s.Doi ?? "—"}\n{L("Lectura", "Reading")}: {ReadingLevel(s.Access)}\n{L("Localizador", "Locator")}: {s.Locator}\n{L("Alcance de la evidencia", "Evidence scope")}: {s.EvidenceNote}\n{L("Derechos", "Rights")}: {s.Rights}" + (s.LocalPath == null ? "" : "\n" + s.LocalPath), s.Url)).ToArray());
    }
    /// <summary>
    /// Unrecognized access codes fall to the generic official-page caption.
    /// </summary>
    string ReadingLevel(string code) => code switch
    {
        "abstract_read" or "indexed_abstract_read" => L("Resumen; no artículo completo", "Abstract; not the complete article"),
        "full_text_sections_read" => L("Secciones del texto completo; no revisión integral", "Full-text sections; not a comprehensive review"),
        "indexed_sections_read" or "abstract_and_indexed_sections_read" => L("Resumen/secciones indexadas; no lectura integral", "Abstract/indexed sections; not complete reading"),
        "local_file_read" => L("Documento local", "Local document"),
        "indexed_official_page_read" => L("Página oficial indexada", "Indexed official page"),
        _ => L("Página oficial / secciones indicadas", "Official page / indicated sections"),
    };
    /// <summary>
    /// Needs a context; without one the list stays empty. Warning recommendations get the amber
    /// colour and all others the teal one.
    /// </summary>
    void UpdateRecommendations() {
        Recommendations.Clear(); if (_context != null) foreach (var r in ResearchKnowledgeRules.Evaluate(_context, Findings.Select(f => f.Finding).ToArray(), UiText.Language, FamilyCode)) { var card = ResearchKnowledge.Get(r.ArticleId); var t = card.Text(UiText.Language); Recommendations.Add(new(r.RuleId, r.ArticleId, card.Title(UiText.Language), r.Reason, t.Conditions, t.Limitations, t.NextStep, r.Severity == HelpSeverity.Warning ? "#925300" : "#116C82")); } OnPropertyChanged(nameof(NoRecommendations));
    }

    /// <summary>
    /// Rebuilds Articles and tries to keep the previous selection by id.
    /// </summary>
    public void Search() {
        string? previous = SelectedArticle?.Id;
        // With a blank query every built-in article is listed; otherwise only the top 6 search
        // hits are.
        var results = string.IsNullOrWhiteSpace(Query) ? ScientificHelpKnowledge.Articles : ScientificHelpKnowledge.Search(Query, 6);
        Articles.Clear();
        foreach (var article in results) Articles.Add(View(article));
        // Each manual is inserted at index 0 in turn, so the final top order is scientific gaps,
        // workflows, then the English manual (English only), followed by the base articles.
        if (UiText.Language == "en") { var englishManual = EnglishManual(); if (englishManual is not null && (string.IsNullOrWhiteSpace(Query) || (englishManual.Title + " " + englishManual.Text).Contains(Query, StringComparison.OrdinalIgnoreCase))) Articles.Insert(0, englishManual); }
        var workflows = WorkflowManual(); if (workflows is not null && (string.IsNullOrWhiteSpace(Query) || (workflows.Title + " " + workflows.Text).Contains(Query, StringComparison.OrdinalIgnoreCase))) Articles.Insert(0, workflows);
        var scientificGaps = ScientificGapManual(); if (scientificGaps is not null && (string.IsNullOrWhiteSpace(Query) || (scientificGaps.Title + " " + scientificGaps.Text).Contains(Query, StringComparison.OrdinalIgnoreCase))) Articles.Insert(0, scientificGaps);
        // Guidance documents match against their title and text plus " DOSY MwOSY", so a query
        // such as "dosy" lists every one of them.
        foreach (var document in DosyGuidance.Documents(UiText.Language).Concat(WindowGuidance.Documents(UiText.Language)).Concat(ProjectionGuidance.Documents(UiText.Language)).Where(d => string.IsNullOrWhiteSpace(Query) || (d.Title + " " + d.Text + " DOSY MwOSY").Contains(Query, StringComparison.OrdinalIgnoreCase))) Articles.Add(new(document.Id, document.Title, document.Text, document.Source, L("Guía de implementación Beatrix", "Beatrix implementation guide"), L("Pruebas de software, no validación química independiente.", "Software tests, not independent chemical validation."), Array.Empty<HelpSourceView>()));
        // Research cards are appended last: all of them for a blank query, at most 8 search hits
        // otherwise.
        var cards = string.IsNullOrWhiteSpace(Query) ? ResearchKnowledge.Corpus.Cards : ResearchKnowledge.Search(Query, 8);
        foreach (var card in cards) Articles.Add(View(card));
        // Falls back to the first article when the earlier one is gone, and to null when the list
        // is empty.
        SelectedArticle = Articles.FirstOrDefault(a => a.Id == previous) ?? Articles.FirstOrDefault(); OnPropertyChanged(nameof(NoSearchResults));
    }
    public string NoSearchResults => Articles.Count == 0 ? L("No hay documentos coincidentes. Pruebe TTMS, temperatura, gaussianas, sigma o calibración. No se genera una respuesta sin fuente.", "No matching documents. Try TTMS, temperature, Gaussians, sigma or calibration. No answer is generated without a source.") : "";
    /// <summary>
    /// Three manual ids are handled first. Clearing Query reruns Search only if the query was not
    /// already empty. The workflow and English guides are inserted when absent, while the gaps
    /// guide is selected even if it is not in the list.
    /// </summary>
    public void OpenArticle(string id) { if (id == "scientific-gaps-20261006") { var guide = ScientificGapManual(); if (guide is null) { Status = L("No se encuentra la guía de mejoras científicas en este paquete.", "The scientific improvements guide is missing from this package."); return; } Query = ""; SelectedArticle = Articles.FirstOrDefault(a => a.Id == id) ?? guide; TabIndex = 1; return; } if (id == "integrated-workflows") { var guide = WorkflowManual(); if (guide is null) return; Query = ""; HelpArticleView? existing = Articles.FirstOrDefault(a => a.Id == id); if (existing is null) Articles.Insert(0, guide); SelectedArticle = existing ?? guide; TabIndex = 1; return; } if (id == "resin-manual-en") { var guide = EnglishManual(); if (guide is null) { Status = L("No se encuentra el manual de uso inglés en este paquete.", "The English user guide is missing from this package."); return; } Query = ""; HelpArticleView? existing = Articles.FirstOrDefault(a => a.Id == id); if (existing is null) Articles.Insert(0, guide); SelectedArticle = existing ?? guide; TabIndex = 1; return; }
        // The text after "REGION_" is passed to the region presentation; an unknown id is ignored,
        // and a found article is appended if not already listed.
        if (id.StartsWith("REGION_", StringComparison.Ordinal)) { var region = RegionAdvicePresentation.Article(id[7..]); if (region is null) return; Query = ""; HelpArticleView? existing = Articles.FirstOrDefault(a => a.Id == id); if (existing is null) Articles.Add(region); SelectedArticle = existing ?? region; TabIndex = 1; return; }
        // Strips the "DOC_" prefix so the remaining id is matched against the catalogues.
        if (id.StartsWith("DOC_", StringComparison.Ordinal)) id = id[4..];
        // Ids found in no catalogue are ignored silently.
        if (!ScientificHelpKnowledge.Articles.Any(a => a.Id == id) && ResearchKnowledge.Get(id) is null && !DosyGuidance.Documents(UiText.Language).Any(d => d.Id == id) && !WindowGuidance.Documents(UiText.Language).Any(d => d.Id == id) && !ProjectionGuidance.Documents(UiText.Language).Any(d => d.Id == id)) return;
        // With the query cleared, the list holds every catalogue, so the article is looked up in
        // the full list; Single throws if the id is absent or repeated there.
        Query = ""; SelectedArticle = Articles.Single(x => x.Id == id); TabIndex = 1;
    }

    /// <summary>
    /// Looks in the application folder first, then in a "desktop" folder under the working
    /// directory. It drops heading markers and bold markers and turns a link such as
    /// "[Guide](x.md)" into "Guide (x.md)".
    /// </summary>
    static HelpArticleView? EnglishManual()
    {
        var path = new[] { Path.Combine(AppContext.BaseDirectory, "GUIA_RESINATONCE_EN.md"), Path.Combine(Environment.CurrentDirectory, "desktop", "GUIA_RESINATONCE_EN.md") }.FirstOrDefault(File.Exists);
        if (path is null) return null;
        string text = File.ReadAllText(path);
        text = System.Text.RegularExpressions.Regex.Replace(text, "(?m)^#{1,6}\\s+", "");
        text = text.Replace("**", "", StringComparison.Ordinal);
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\[([^\]]+)\]\(([^)]+)\)", "$1 ($2)");
        return new("resin-manual-en", "ResinDrareDex · complete English user guide", text, "GUIA_RESINATONCE_EN.md", "Application user guide · resin-focused workflow", "Operational software guidance, not independent experimental validation.", Array.Empty<HelpSourceView>());
    }

    /// <summary>
    /// Static, so a local Caption stands in for the instance helper L.
    /// </summary>
    static HelpArticleView? WorkflowManual()
    {
        string Caption(string es, string en) => UiText.Language == "es" ? es : en;
        var path = new[] { Path.Combine(AppContext.BaseDirectory, "WORKFLOWS_20261002.md"), Path.Combine(Environment.CurrentDirectory, "desktop", "WORKFLOWS_20261002.md") }.FirstOrDefault(File.Exists);
        if (path is null) return null;
        string text = File.ReadAllText(path);
        // Keeps the text from the section for the current language onward; if the heading is
        // missing the whole file is kept.
        int start = text.IndexOf(UiText.Language == "es" ? "## Español" : "## English", StringComparison.Ordinal); if (start >= 0) text = text[start..];
        // For Spanish the section ends at the release-verification heading, and for English at the
        // Spanish heading; a missing end marker keeps everything after the start.
        int end = text.IndexOf(UiText.Language == "es" ? "## Release verification" : "## Español", StringComparison.Ordinal); if (end >= 0) text = text[..end];
        text = System.Text.RegularExpressions.Regex.Replace(text, "(?m)^#{1,6}\\s+", "").Replace("**", "", StringComparison.Ordinal);
        return new("integrated-workflows", Caption("Novedades · recuperación, revisiones y estudios científicos", "New workflows · recovery, reviews and scientific studies"), text, "WORKFLOWS_20261002.md", Caption("Guía de uso de los flujos integrados", "Integrated workflow user guide"), Caption("Ayuda operativa; no es validación experimental independiente.", "Operational guidance, not independent experimental validation."), Array.Empty<HelpSourceView>());
    }
    /// <summary>
    /// A full Refresh runs first, and the export throws if no context resulted. Documents exported
    /// are the help articles referenced by findings or currently listed, plus the research cards
    /// that are recommended or listed. Recommendations are evaluated again rather than copied from
    /// the view list. The timestamp is UTC.
    /// </summary>
    public void ExportSnapshot(string path) { Refresh(); if (_context is null) throw new InvalidOperationException("No help context to export."); var docs = ScientificHelpKnowledge.Articles.Where(a => Findings.Any(f => f.Finding.ArticleId == a.Id) || Articles.Any(d => d.Id == a.Id)).Select(View).Concat(ResearchKnowledge.Corpus.Cards.Where(a => Recommendations.Any(r => r.ArticleId == a.Id) || Articles.Any(d => d.Id == a.Id)).Select(View)).ToArray(); File.WriteAllText(path, JsonSerializer.Serialize(new { Schema = "resinatonce.help-snapshot.v2", App = "0.51.71", RuleSetId = "resinatonce.help-rules.v1", KnowledgeVersion = "resinatonce.help-knowledge.v9", KnowledgeSha256 = ScientificHelpKnowledge.Sha256, ExportedAt = DateTimeOffset.UtcNow, Language = UiText.Language, Profile = ProfileCode, Expert = false, Context = new { _context.Identity, _context.CurrentPageIndex, _context.Sample.DataRoot, _context.Sample.ExperimentExpression, _context.SpectrumExperiment, _context.CursorPpm, _context.Busy, _context.ResultIdentity, _context.ResultMatchesConfiguration }, Findings = Findings.Select(f => f.Finding).ToArray(), Query, Research = new { ResearchKnowledgeVersion = "resinatonce.research-knowledge.v2", ResearchSha256 = ResearchKnowledge.Corpus.Sha256, ResearchIndexed = ResearchKnowledge.Corpus.Available, ResearchRuleSetId = "resinatonce.research-rules.v2", Family = FamilyCode, FamilyIsIdentity = false, DeterministicOnly = false, Recommendations = ResearchKnowledgeRules.Evaluate(_context, Findings.Select(f => f.Finding).ToArray(), UiText.Language, FamilyCode) }, DocumentationVisible = docs }, ScientificHelpEngine.SnapshotOptions)); Status = L("Instantánea de ayuda exportada; no es un informe analítico.", "Help snapshot exported; this is not an analytical report."); }
    /// <summary>
    /// Raising CanExecuteChanged lets the scan button disable itself while a scan runs.
    /// </summary>
    public bool RegionBusy { get => _regionBusy; private set { if (SetProperty(ref _regionBusy, value)) ScanRegionsCommand?.RaiseCanExecuteChanged(); } }
    public bool BrowsingRegionDocumentation => _browsingRegionDocumentation;
    /// <summary>
    /// Shows every match state and clears the text filter. Results are limited to regions near the
    /// focus only when a focus point exists.
    /// </summary>
    public void BrowseRegionDocumentation() { _browsingRegionDocumentation = true; _regionQuery = ""; _nearRegionOnly = RegionFocusPpm is not null; _onlyRegionMatches = false; OnPropertyChanged(nameof(BrowsingRegionDocumentation)); OnPropertyChanged(nameof(RegionQuery)); OnPropertyChanged(nameof(NearRegionOnly)); OnPropertyChanged(nameof(OnlyRegionMatches)); UpdateRegionViews(); }
    /// <summary>
    /// Returns to listing only candidate and weak matches.
    /// </summary>
    public void BrowseRegionCandidates() { _browsingRegionDocumentation = false; _onlyRegionMatches = true; OnPropertyChanged(nameof(BrowsingRegionDocumentation)); OnPropertyChanged(nameof(OnlyRegionMatches)); UpdateRegionViews(); }
    public double? RegionFocusPpm { get => _regionFocusPpm; set { if (SetProperty(ref _regionFocusPpm, value)) UpdateRegionViews(); } }
    public bool NearRegionOnly { get => _nearRegionOnly; set { if (SetProperty(ref _nearRegionOnly, value)) UpdateRegionViews(); } }
    /// <summary>
    /// Raising the request counter makes any scan still running discard its result in favour of
    /// this one.
    /// </summary>
    public void LoadRegionScan(RegionScan scan, SpectrumData spectrum) { _regionRequest++; _regionScan = scan; _regionSpectrum = spectrum; UpdateRegionViews(); }
    public AsyncRelayCommand? ScanRegionsCommand { get; private set; }
    public RelayCommand? ExportRegionsCommand { get; private set; }
    public RelayCommand? OpenRegionSourceCommand { get; private set; }
    public string RegionStatus { get => _regionStatus; private set => SetProperty(ref _regionStatus, value); }
    /// <summary>
    /// A null corpus leaves the count blank instead of throwing.
    /// </summary>
    public string RegionCatalogueSummary => L($"{StructuralRegions.Corpus?.Regions.Count:N0} regiones · resinas, disolventes e impurezas · ¹H y ¹³C separados", $"{StructuralRegions.Corpus?.Regions.Count:N0} regions · resins, solvents and impurities · separate ¹H and ¹³C");
    public string RegionQuery { get => _regionQuery; set { if (SetProperty(ref _regionQuery, value ?? "")) UpdateRegionViews(); } }
    /// <summary>
    /// Any change clears the regions because matches depend on the offset; the text is only parsed
    /// when a scan starts.
    /// </summary>
    public string RegionOffset { get => _regionOffset; set { if (SetProperty(ref _regionOffset, value ?? "")) ClearRegions(); } }
    /// <summary>
    /// Changing the laboratory flag also clears results, since it alters which regions a scan
    /// considers.
    /// </summary>
    public bool IncludeLabRegions { get => _includeLab; set { if (_includeLab == value) return; _includeLab = value; ClearRegions(); OnPropertyChanged(nameof(IncludeLabRegions)); } }
    /// <summary>
    /// Turning the filter on leaves documentation mode; turning it off keeps the current mode.
    /// </summary>
    public bool OnlyRegionMatches { get => _onlyRegionMatches; set { if (SetProperty(ref _onlyRegionMatches, value)) { if (value) { _browsingRegionDocumentation = false; OnPropertyChanged(nameof(BrowsingRegionDocumentation)); } UpdateRegionViews(); } } }
    public ObservableCollection<RegionView> Regions { get; } = new();
    public RegionView? SelectedRegion { get => _selectedRegion; set { if (SetProperty(ref _selectedRegion, value)) RefreshRegionPlot(); } }
    /// <summary>
    /// Shows up to four decimals with the UI culture's separator, so 1.23456 is shown as 1.2346.
    /// </summary>
    internal static string Ppm(double v) => v.ToString("0.####", UiText.Culture);
    public string RegionPlotTitle => SelectedRegion?.Title ?? (_regionSpectrum is null ? L("Sin espectro cargado", "No loaded spectrum") : _regionFocusPpm is not { } focus || !double.IsFinite(focus) ? L("Espectro observado · sin asignación", "Observed spectrum · no assignment") : L("Espectro observado · δ " + Ppm(focus) + " ppm", "Observed spectrum · δ " + Ppm(focus) + " ppm"));
    /// <summary>
    /// Uses the selected region's peaks, otherwise a single marker at a finite focus point,
    /// otherwise nothing.
    /// </summary>
    public IEnumerable<PeakSelection> RegionMarkers => SelectedRegion?.Match.Peaks.Select(p => new PeakSelection { Ppm = p.ObservedPpm, Label = Ppm(p.ObservedPpm) }) ?? (_regionSpectrum is not null && _regionFocusPpm is { } focus && double.IsFinite(focus) ? new[] { new PeakSelection { Ppm = focus, Label = L("Punto consultado", "Inspected point") } } : Array.Empty<PeakSelection>());
    /// <summary>
    /// Limited to the shorter of the ppm and intensity arrays. With no selection it keeps points
    /// within 0.3 ppm of a finite focus, or the whole spectrum. With a selection it compares each
    /// ppm minus the scan offset to the region widened by 0.6 for 13C and 0.15 otherwise. For a 1H
    /// region 1.20–1.30 with offset 0.02, observed 1.07 to 1.47 is kept.
    /// </summary>
    int[] RegionIndices { get { return _regionSpectrum is null ? Array.Empty<int>() : Enumerable.Range(0, Math.Min(_regionSpectrum.Ppm.Length, _regionSpectrum.Intensity.Length)).Where(i => { RegionView? view = SelectedRegion; return view is null ? _regionFocusPpm is { } focus && double.IsFinite(focus) ? Math.Abs(_regionSpectrum.Ppm[i] - focus) <= .3 : true : _regionSpectrum.Ppm[i] - (_regionScan?.PpmOffset ?? 0) >= view.Match.Region.MinPpm - (view.Match.Region.Nucleus == "13C" ? .6 : .15) && _regionSpectrum.Ppm[i] - (_regionScan?.PpmOffset ?? 0) <= view.Match.Region.MaxPpm + (view.Match.Region.Nucleus == "13C" ? .6 : .15); }).ToArray(); } }
    public double[] RegionPpm => RegionIndices.Select(i => _regionSpectrum!.Ppm[i]).ToArray();
    public double[] RegionIntensity => RegionIndices.Select(i => _regionSpectrum!.Intensity[i]).ToArray();
    /// <summary>
    /// Candidate and weak selections show their own peaks. Otherwise the scan's peaks inside the
    /// plotted range are taken strongest first, and any peak within 0.012 ppm of one already kept
    /// is skipped. For example, at 2.000 and 2.008 only the more prominent survives.
    /// </summary>
    public IReadOnlyList<RegionPeak> RegionObservedPeaks { get { if (_regionSpectrum is null || _regionScan is null) return Array.Empty<RegionPeak>(); if (SelectedRegion?.Match.State is "candidate" or "weak_feature") return SelectedRegion.Match.Peaks; var indices = RegionIndices; if (indices.Length == 0) return Array.Empty<RegionPeak>(); var min = indices.Min(i => _regionSpectrum.Ppm[i]); var max = indices.Max(i => _regionSpectrum.Ppm[i]); var result = new List<RegionPeak>(); foreach (var peak in _regionScan.ObservedPeaks.Where(p => p.ObservedPpm >= min && p.ObservedPpm <= max).OrderByDescending(p => p.Prominence).ThenBy(p => p.ObservedPpm)) if (!result.Any(p => Math.Abs(p.ObservedPpm - peak.ObservedPpm) < .012)) result.Add(peak); return result; } }
    void RefreshRegionPlot() { OnPropertyChanged(nameof(RegionPpm)); OnPropertyChanged(nameof(RegionIntensity)); OnPropertyChanged(nameof(RegionMarkers)); OnPropertyChanged(nameof(RegionPlotTitle)); OnPropertyChanged(nameof(RegionObservedPeaks)); OpenRegionSourceCommand?.RaiseCanExecuteChanged(); }
    /// <summary>
    /// Scanning is disabled while busy. The source button opens a URL only if it is listed among
    /// the region corpus sources, and the same test drives CanExecute.
    /// </summary>
    void InitializeRegions(Func<(SpectrumData? Spectrum, NumericExperimentInfo? Experiment, string Context)>? snapshot) { _regionSnapshot = snapshot; ScanRegionsCommand = new AsyncRelayCommand(_ => ScanRegionsAsync(), _ => !RegionBusy); ExportRegionsCommand = new RelayCommand(_ => { var dialog = new SaveFileDialog { Filter = "Region evidence (*.json)|*.json", FileName = "ResinDrareDex_region_curations.json" }; if (dialog.ShowDialog() != true) return; try { ExportRegions(dialog.FileName); } catch (Exception ex) { RegionStatus = ex.Message; } }); OpenRegionSourceCommand = new RelayCommand(_ => { string? url = SelectedRegion?.Url; if (url is null || StructuralRegions.Corpus?.Sources.Any(s => s.Url == url) != true) return; try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception ex) { RegionStatus = ex.Message; } }, _ => { string? url = SelectedRegion?.Url; return url is not null && StructuralRegions.Corpus?.Sources.Any(s => s.Url == url) == true; }); }
    /// <summary>
    /// The acquisition is matched by experiment number and may be null. A changed key or a busy
    /// application clears the regions before the views are rebuilt.
    /// </summary>
    void RefreshRegionContext(ScientificHelpContext context) { NumericExperimentInfo? current = context.Acquisitions.FirstOrDefault(a => a.Number == context.SpectrumExperiment); string key = $"{context.Identity}|{context.SpectrumExperiment}|{context.Sample.ProcessNumber}|{context.HasSpectrum}|{current?.ObservedNucleus}|{current?.Solvent}|{current?.TemperatureK}"; if (_regionContext != key || context.Busy) { ClearRegions(); _regionContext = key; } UpdateRegionViews(); }
    /// <summary>
    /// Raising the counter invalidates any scan in flight, so its late result is dropped.
    /// </summary>
    public void ClearRegions() { _regionRequest++; _regionScan = null; _regionSpectrum = null; Regions.Clear(); SelectedRegion = null; RefreshRegionPlot(); RegionStatus = L("Pulse Buscar regiones con una rampa cargada. Las coincidencias anteriores no se reutilizan.", "Click Find regions with a loaded ramp. Previous matches are not reused."); }
    /// <summary>
    /// Comma or dot decimals are accepted and parsed invariantly, so "0,05" gives 0.05. The lab
    /// flag is read before the background run. After the await, a changed counter discards the
    /// result, and errors are shown only for the current request; busy is always reset.
    /// </summary>
    public async Task ScanRegionsAsync() { if (RegionBusy) return; ClearRegions(); int request = _regionRequest; RegionBusy = true; try { if (!double.TryParse(RegionOffset.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double offset)) throw new InvalidDataException(L("Desplazamiento ppm inválido.", "Invalid ppm offset.")); var snapshot = _regionSnapshot?.Invoke(); if (snapshot?.Spectrum is null || snapshot.Value.Experiment is null) throw new InvalidOperationException(L("Cargue el espectro de la rampa activa.", "Load the active ramp spectrum.")); bool includeLab = IncludeLabRegions; RegionStatus = L("Buscando regiones y contrastando las fuentes…", "Finding regions and checking sources…"); var scan = await Task.Run(() => StructuralRegions.Scan(snapshot.Value.Spectrum!, snapshot.Value.Experiment!, snapshot.Value.Context, includeLab, offset)); if (request != _regionRequest) return; _regionSpectrum = snapshot.Value.Spectrum; _regionScan = scan; UpdateRegionViews(); } catch (Exception ex) { if (request == _regionRequest) { ClearRegions(); RegionStatus = ex.Message; } } finally { RegionBusy = false; } }
    /// <summary>
    /// With the matches filter, the near filter and a focus all set, matches come from the
    /// assignment advice for that focus and skip the window test. Otherwise the window test
    /// compares focus minus offset to the region range plus its search padding. Each match's source
    /// is looked up with Single, and unknown states and warnings get the last caption.
    /// </summary>
    void UpdateRegionViews() { string? previous = SelectedRegion?.Match.Region.Id; Regions.Clear(); SelectedRegion = null; if (_regionScan is null) { RefreshRegionPlot(); return; } bool focusedCandidates = OnlyRegionMatches && NearRegionOnly && RegionFocusPpm is not null; var matches = focusedCandidates ? PelbeTor.Core.SpectralAssignmentAdvice.Matches(_regionScan, RegionFocusPpm) : _regionScan.Matches; foreach (var match in matches.Where(m => !OnlyRegionMatches || m.State is "candidate" or "weak_feature").Where(m => focusedCandidates || !NearRegionOnly || RegionFocusPpm is not {} focus || (focus - _regionScan.PpmOffset >= m.Region.MinPpm - m.Region.SearchPaddingPpm && focus - _regionScan.PpmOffset <= m.Region.MaxPpm + m.Region.SearchPaddingPpm)).Where(m => string.IsNullOrWhiteSpace(RegionQuery) || (m.Region.TitleEs + m.Region.TitleEn + m.Region.Group + m.Region.Id).Contains(RegionQuery, StringComparison.OrdinalIgnoreCase))) { var region = match.Region; var source = StructuralRegions.Corpus!.Sources.Single(s => s.Id == region.SourceId); string state = match.State switch { "candidate" => L("Candidata", "Candidate"), "weak_feature" => L("Máximo débil: revisar", "Weak feature: review"), "different_solvent" => L("Otro disolvente: no comparada", "Different solvent: not compared"), "documentary_only" => L("Sólo documental", "Documentary only"), _ => L("Sin máximo detectado; no demuestra ausencia", "No detected maximum; not proof of absence") }; string peaks = string.Join("; ", match.Peaks.Select(p => Ppm(p.ObservedPpm))); string stateText = state + (match.Peaks.Count > 0 ? " · δ " + peaks + " ppm" : ""); string warnings = string.Join("\n", match.Warnings.Select(w => w switch { "laboratory_hypothesis" => L("Hipótesis de laboratorio, no confirmación bibliográfica.", "Laboratory hypothesis, not literature confirmation."), "laboratory_conflict" => L("REVISAR: identidad local con evidencia insuficiente o discordante.", "REVIEW: local identity has insufficient or conflicting evidence."), "residual_chloroform_overlap" => L("Posible solapamiento con CHCl3 residual.", "Possible residual CHCl3 overlap."), "possible_water_overlap" => L("Posible solapamiento con agua residual.", "Possible residual water overlap."), "exchangeable_shift_conditions" => L("Agua/OH/NH: el desplazamiento depende de las condiciones; una no coincidencia no excluye presencia.", "Water/OH/NH: shifts depend on conditions; a missing match does not exclude presence."), "source_conflict_documentary_only" => L("La fuente contiene una discrepancia: registro documental excluido de propuestas.", "Source-internal discrepancy: documentary record excluded from suggestions."), _ => L("Región no exclusiva: también coincide con otras hipótesis.", "Non-exclusive region: matches other hypotheses too.") })); string evidence = $"{region.Id} · {region.Nucleus} · {region.Solvent} · δ {Ppm(region.MinPpm)}–{Ppm(region.MaxPpm)} ppm\n" + L("Detección exploratoria: prominencia ≥6×ruido y ≥0,3 % del máximo global para candidata. Valores menores se conservan como débiles; no es límite de concentración.\n", "Exploratory detection: prominence ≥6×noise and ≥0.3% of global maximum for candidates. Lower features remain weak; not a concentration limit.\n") + L("Margen exploratorio añadido por software: ±", "Software exploration padding: ±") + Ppm(region.SearchPaddingPpm) + " ppm\n" + (UiText.Language == "es" ? region.EvidenceEs : region.EvidenceEn) + "\n\n" + warnings + "\n" + L("Ventanas del grupo con señal: ", "Group windows with signal: ") + $"{match.CompanionWindows}/{match.TotalWindows}" + L(". Coincidencia, no conectividad ni probabilidad.\n", ". Co-occurrence, not connectivity or probability.\n") + (UiText.Language == "es" ? region.CheckEs : region.CheckEn) + "\n\n" + source.Id + " · " + source.Title + " (" + source.Year + ")\n" + source.Doi + "\n" + source.Locator + "\n" + source.Conditions + "\n" + source.Access + "\n" + source.Rights; Regions.Add(new RegionView(match, region.Title(UiText.Language), stateText, evidence, source.Url)); }
        // The count in the status covers candidate matches over the whole scan, not only the
        // listed ones; a scan error replaces it.
        SelectedRegion = Regions.FirstOrDefault(v => v.Match.Region.Id == previous) ?? Regions.FirstOrDefault(); RefreshRegionPlot(); RegionStatus = _regionScan.Error ?? L($"{_regionScan.Matches.Count(m => m.State == "candidate")} regiones con señal · sólo sugerencias · sin cambios en resultados.", $"{_regionScan.Matches.Count(m => m.State == "candidate")} regions with signal · suggestions only · results unchanged."); }
    /// <summary>
    /// Refresh runs first, so a context change since the scan clears it and the export throws
    /// instead of writing matches from another spectrum.
    /// </summary>
    public void ExportRegions(string path) { Refresh(); if (_regionScan is null || _regionScan.Error is not null) throw new InvalidOperationException(L("Busque regiones en la rampa actual antes de exportar.", "Find regions in the current ramp before exporting.")); File.WriteAllText(path, JsonSerializer.Serialize<object>(StructuralRegions.CurationDraft(_regionScan), JsonDefaults.Options)); RegionStatus = L("Evidencia exportada; no es un conjunto de entrenamiento aprobado.", "Evidence exported; not an approved training dataset."); }

    /// <summary>
    /// Not static because its captions use L; the file name is chosen by language.
    /// </summary>
    HelpArticleView? ScientificGapManual()
    {
        string name = UiText.Language == "es" ? "SCIENTIFIC_GAPS_20261006.md" : "SCIENTIFIC_GAPS_20261006_EN.md";
        var path = new[] { Path.Combine(AppContext.BaseDirectory, name), Path.Combine(Environment.CurrentDirectory, "desktop", name) }.FirstOrDefault(File.Exists);
        if (path is null) return null;
        string text = File.ReadAllText(path);
        // Removes Markdown table separator rows made of dashes and optional colons.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?m)^\|(?:\s*:?-{3,}:?\s*\|)+\s*$", "");
        // Turns each remaining table row into a bullet with cells joined by dashes, so "| a | b |"
        // becomes "• a — b".
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?m)^\|(.+)\|\s*$", m => "• " + string.Join(" — ", m.Groups[1].Value.Split('|').Select(x => x.Trim())));
        text = System.Text.RegularExpressions.Regex.Replace(text, "(?m)^#{1,6}\\s+", "").Replace("**", "", StringComparison.Ordinal);
        // Drops fence lines and then every remaining backtick, leaving code text inline.
        text = System.Text.RegularExpressions.Regex.Replace(text, "(?m)^```[^\\r\\n]*$", "").Replace("`", "", StringComparison.Ordinal);
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\[([^\]]+)\]\(([^)]+)\)", "$1 ($2)");
        return new("scientific-gaps-20261006", L("Mejoras científicas · mapa familiar, replay, incertidumbre y tema", "Scientific improvements · family map, replay, uncertainty and theme"), text, name, L("Guía operativa integrada · Prime y ResinDrareDex", "Integrated operational guide · Prime and ResinDrareDex"), L("QA de software; no es validación experimental independiente.", "Software QA; not independent experimental validation."), Array.Empty<HelpSourceView>());
    }
}
