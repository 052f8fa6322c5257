/*
 * Lets a user review a reference peak found in a loaded ramp scan and confirm it as a primary
 * reference or a control. Load stores the scan, builds suggestions and rebuilds the filtered
 * candidate list, which reselects a candidate. Selecting a candidate resets the review and
 * restores the width, point-selection and primary settings of any reference already saved on the
 * sample under the same label. Most setters clear the acknowledgement and call RefreshReview so
 * that every derived label and gate is raised again. CanConfirm gates Confirm and ConfirmAsync,
 * which build the extraction spec and pass it to ReferenceReview.
 */
using System.Collections.ObjectModel;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

public sealed class ReferenceAssistantViewModel : ObservableObject
{
    public ReferenceAssistantViewModel()
    {
        // Whether these commands can run depends on Suggestions, so Load raises CanExecuteChanged
        // after it replaces Suggestions.
        SelectPrimarySuggestionCommand = new RelayCommand(_ => SelectSuggestion(Suggestions.Primary),
            _ => Suggestions.Primary is not null);
        SelectControlSuggestionCommand = new RelayCommand(_ => SelectSuggestion(Suggestions.Control),
            _ => Suggestions.Control is not null);
    }

    /// <summary>
    /// Switches to the candidates tab and selects a suggestion. If the compatibility filter has
    /// hidden the suggestion, the filter is turned off first. That rebuilds Candidates through
    /// RefreshCandidates, so the suggestion is in the list before it becomes Selected.
    /// </summary>
    private void SelectSuggestion(ReferenceCandidate? candidate)
    {
        if (candidate is null) return;
        TabIndex = 0;
        if (!Candidates.Contains(candidate)) CompatibleOnly = false;
        Selected = candidate;
    }

    public RelayCommand SelectPrimarySuggestionCommand { get; }
    public RelayCommand SelectControlSuggestionCommand { get; }

    public ReferenceScan? Scan { get; private set; }
    public IReadOnlyList<InternalReferenceDefinition> Catalogue => InternalReferenceCatalogue.All;
    /// <summary>
    /// Starts with an empty suggestion set, so labels and command checks work before Load has run.
    /// </summary>
    public ReferenceSuggestions Suggestions { get; private set; } = new(null, null, false);
    public ObservableCollection<ReferenceCandidate> Candidates { get; } = [];
    /// <summary>
    /// The order of these three choices matches ScopeIndex 0 to 2 and the three entries of
    /// _scopeCounts.
    /// </summary>
    public ReferenceScopeChoice[] Scopes { get; } =
    [
        new(ReferenceReviewScope.Ramp),
        new(ReferenceReviewScope.Sample),
        new(ReferenceReviewScope.Study)
    ];

    private string _radius = "", _note = "", _status = "";
    private bool _compatibleOnly = true;
    private ReferenceCandidate? _selected;
    private InternalReferenceDefinition? _catalogueEntry;
    /// <summary>
    /// While this is true, Status shows ManualPointSelectionNotice instead of _status, until Status
    /// is assigned again.
    /// </summary>
    private bool _statusTracksManualSelection;
    /// <summary>
    /// _sharedWindow starts true, so a new reference uses the window-mean protocol by default.
    /// </summary>
    private bool _acknowledged, _useAsPrimary, _sharedWindow = true;
    private bool _selectAdmissiblePoints;
    /// <summary>
    /// The automatic point-selection policy read from the extraction of an existing reference on
    /// the sample. It is null when that reference had none.
    /// </summary>
    private ReferencePointSelectionPolicy? _existingPointSelection;
    /// <summary>
    /// The policy that review specs carry and that a submitted manual selection must match. It
    /// comes from the saved manual evidence or from the existing automatic policy.
    /// </summary>
    private ReferencePointSelectionPolicy? _pointReviewPolicy;
    private ReferenceManualSelectionDecision? _manualSelection;
    private PreviousReferenceRampContext? _previousRamp;
    /// <summary>
    /// This default text matches the ±0.02 ppm new-reference default described in ExtractionNotice.
    /// </summary>
    private string _halfWidthPpm = "0.02";
    private int _tabIndex;
    private int _scopeIndex;
    /// <summary>
    /// Targets per scope. The default of one each keeps TargetCount valid before ConfigureScope is
    /// called.
    /// </summary>
    private int[] _scopeCounts = [1, 1, 1];

    public bool SharedWindow
    {
        get => _sharedWindow;
        set
        {
            // SetProperty returns false when the value is unchanged, so none of the reset steps
            // below run in that case.
            if (!SetProperty(ref _sharedWindow, value)) return;
            // A manual selection is bound to the window, so turning the window off discards it.
            // Turning the window back on does not restore it.
            if (!value) _manualSelection = null;
            Acknowledged = false;
            OnPropertyChanged(nameof(ExtractionNotice));
            RefreshReview();
        }
    }

    public string HalfWidthPpm
    {
        get => _halfWidthPpm;
        set
        {
            if (!SetProperty(ref _halfWidthPpm, value)) return;
            // Any edit to the text discards the manual selection, even an edit that returns to the
            // earlier value.
            _manualSelection = null;
            Acknowledged = false;
            OnPropertyChanged(nameof(ExtractionNotice));
            RefreshReview();
        }
    }

    public bool CanEditHalfWidth => CanEditReview && SharedWindow;

    public bool SelectAdmissiblePoints
    {
        get => _selectAdmissiblePoints;
        set
        {
            if (!SetProperty(ref _selectAdmissiblePoints, value)) return;
            // Only enabling automatic selection discards a manual selection. Disabling it leaves
            // the manual selection in place.
            if (value) _manualSelection = null;
            Acknowledged = false;
            OnPropertyChanged(nameof(PointSelectionNotice));
            RefreshReview();
        }
    }

    /// <summary>
    /// Point review needs the candidates tab, a loaded scan, a selected candidate, the shared
    /// window and a half-width in (0, 1] ppm.
    /// </summary>
    public bool CanReviewFitPoints =>
        TabIndex == 0 && Scan is not null && Selected is not null && SharedWindow && TryHalfWidth(out _);

    public bool HasManualPointSelection => _manualSelection is not null;

    public ReferenceManualSelectionDecision? ManualPointSelection => _manualSelection;

    public string ManualPointSelectionNotice => _manualSelection is not null
        ? ReferenceText.Pick("Selección manual confirmada para los datos de esta rampa · todavía no aplicada a la calibración. El alcance debe ser «Solo esta rampa»: otras rampas necesitan su propia propuesta y revisión. Cambiar la ventana invalida esta selección; los resultados anteriores no cambian.", "Manual selection confirmed for this ramp's data · not yet applied to calibration. Scope must be «This ramp only»: other ramps need their own proposal and review. Changing the window invalidates this selection; previous results are unchanged.")
        : ReferenceText.Pick("Revise los puntos del ajuste incluso si la propuesta automática no es admisible. Abrir o cancelar la revisión no asigna una referencia ni aplica calibración.", "Review fit points even when the automatic proposal is inadmissible. Opening or cancelling the review neither assigns a reference nor applies calibration.");

    /// <summary>
    /// Adds the CanReviewFitPoints gate to DiagnosticWindowSpecification. That method alone also
    /// builds the documentary view when the shared window is off or another tab is open.
    /// </summary>
    public ReferenceExtractionSpec PointReviewSpecification()
    {
        if (!CanReviewFitPoints || Selected is null || !TryHalfWidth(out _))
            throw new InvalidOperationException(ReferenceText.Pick("Seleccione una candidata y una ventana original válida para revisar sus puntos.", "Select a candidate and a valid original window to review its points."));
        return DiagnosticWindowSpecification();
    }

    public ReferenceExtractionSpec DiagnosticWindowSpecification()
    {
        // Throws when the half-width text does not parse, for example "0" or "2".
        if (Scan is null || Selected is null || !TryHalfWidth(out var halfWidth))
            throw new InvalidOperationException(ReferenceText.Pick("Seleccione una candidata y una ventana documental válida.", "Select a candidate and a valid documentary window."));
        // The spec is centred on the candidate's ppm and carries _pointReviewPolicy, which may be
        // null. It never carries a manual selection.
        return new ReferenceExtractionSpec
        {
            CenterPpm = Selected.Ppm,
            HalfWidthPpm = halfWidth,
            PointSelection = _pointReviewPolicy
        };
    }

    public void ConfigurePreviousRampContext(PreviousReferenceRampContext? context)
    {
        // The context is kept only when a scan is loaded and the context matches that scan's
        // sample. Load resets it to null, so this must be called after Load.
        _previousRamp = context is not null && Scan is { } scan && context.Matches(scan.Sample) ? context : null;
        OnPropertyChanged(nameof(PreviousRampHint));
    }

    /// <summary>
    /// The match is checked again against the current Scan, so a stale context falls back to the
    /// "no preceding ramp" text.
    /// </summary>
    public string PreviousRampHint =>
        _previousRamp is { } previous && Scan is { } scan && previous.Matches(scan.Sample)
            ? ReferenceText.Pick($"Consulta documental: puede revisar también la referencia de la rampa anterior de esta misma muestra, {previous.SampleName} · exp. {previous.PreviousExperiments}. Revísela en su propia rampa; no se copia ni aplica su factor, ajuste o selección de puntos.",
                $"Documentary guidance: you may also review the reference in this sample's preceding ramp, {previous.SampleName} · exp. {previous.PreviousExperiments}. Review it in its own ramp; its factor, fit and point selection are neither copied nor applied.")
            : ReferenceText.Pick("No hay una rampa anterior inequívoca de esta muestra y procesado en este proyecto. No se toma la referencia de otra muestra ni se copia ningún factor o selección de puntos.", "There is no unambiguous preceding ramp for this sample and processing in this project. No reference is taken from another sample and no factor or point selection is copied.");

    public string SelectedCandidateLabel =>
        Selected is not { } c
            ? ReferenceText.Pick("Ninguna candidata seleccionada", "No candidate selected")
            : ReferenceText.Pick($"SELECCIONADA PARA REVISIÓN · {c.Name} · {c.PpmDisplay} ppm", $"SELECTED FOR REVIEW · {c.Name} · {c.PpmDisplay} ppm");

    public string SuggestedCandidateLabel =>
        Suggestions.Primary is not { } c
            ? ReferenceText.Pick("Sin sugerencia TTMS única; no equivale a ausencia de señal.", "No unique TTMS suggestion; this does not establish absence of signal.")
            : ReferenceText.Pick("SUGERENCIA AUTOMÁTICA · TTMS · " + c.PpmDisplay + " ppm · no es una asignación", "AUTOMATIC SUGGESTION · TTMS · " + c.PpmDisplay + " ppm · not an assignment");

    public string DiagnosticProtocolNotice => ReferenceText.Pick(
        SharedWindow
            ? "Vista del protocolo de ventana original: media firmada, ±" + HalfWidthPpm + " ppm. Se muestran todas las adquisiciones, incluidas las negativas; no se ejecuta un ajuste ni se aplica calibración."
            : "Vista DOCUMENTAL de ventana original ±" + HalfWidthPpm + " ppm. NO es el ajuste puntual histórico seleccionado: la ventana no cambia ese protocolo ni sus resultados. Active explícitamente la ventana original para revisar sus puntos de ajuste.",
        SharedWindow
            ? "Original-window protocol view: signed mean, ±" + HalfWidthPpm + " ppm. All acquisitions, including negative ones, are displayed; no fit is run and no calibration is applied."
            : "DOCUMENTARY original-window view ±" + HalfWidthPpm + " ppm. This is NOT the selected historical single-point fit: the window changes neither that protocol nor its results. Explicitly enable the original window to review its fit points.");

    public string HistoricalDiagnosticNotice =>
        Selected is not { } c ? "" : ReferenceText.Pick(
            $"Diagnóstico puntual histórico, separado de la serie firmada: {c.Attenuation.Points} niveles conservados · {c.Attenuation.Status}. "
            + (c.HasLimitedAttenuation
                ? "Se detuvo en el primer nivel no positivo, con S/R < 8 o por debajo del 2 % inicial; n no es el número de adquisiciones. No permite concluir que falten espectros ni aceptar la referencia."
                : "Es un diagnóstico, no el ajuste final ni una identificación química."),
            $"Historical single-point diagnostic, separate from the signed series: {c.Attenuation.Points} retained levels · {c.Attenuation.Status}. "
            + (c.HasLimitedAttenuation
                ? "It stopped at the first nonpositive level, S/N < 8 or signal below 2% of the initial value; n is not the acquisition count. It establishes neither missing spectra nor reference acceptance."
                : "This is a diagnostic, not the final fit or chemical identification."));

    /// <summary>
    /// Accepts a reviewed spec only if it still describes the visible window. It must contain a
    /// manual selection and no automatic policy. Its centre, half-width and protocol must match,
    /// and the policy in its evidence must equal the current review policy, or a default new policy
    /// when none is set. PointReviewSpecification throws first if review is no longer possible.
    /// </summary>
    public void SetManualPointSelection(ReferenceExtractionSpec reviewed)
    {
        reviewed.Validate();
        var visible = PointReviewSpecification();
        if (reviewed.ManualSelection is null || reviewed.PointSelection is not null ||
            reviewed.CenterPpm != visible.CenterPpm || reviewed.HalfWidthPpm != visible.HalfWidthPpm ||
            reviewed.Protocol != visible.Protocol ||
            reviewed.ManualSelection.Evidence.Policy != (_pointReviewPolicy ?? new ReferencePointSelectionPolicy()))
            throw new InvalidOperationException(ReferenceText.Pick("La selección manual no corresponde a la ventana visible. Revísela otra vez.", "The manual selection does not match the visible window. Review it again."));
        // The reviewed evidence policy becomes the review policy, so later review specs carry the
        // same policy.
        _manualSelection = reviewed.ManualSelection;
        _pointReviewPolicy = reviewed.ManualSelection.Evidence.Policy;
        // Automatic selection is cleared through the field, and the change is raised by hand just
        // after.
        _selectAdmissiblePoints = false;
        OnPropertyChanged(nameof(SelectAdmissiblePoints));
        Acknowledged = false;
        RefreshReview();
        // The flag is set after RefreshReview. The Status raise that follows then shows the
        // manual-selection notice until Status is assigned again.
        _statusTracksManualSelection = true;
        OnPropertyChanged(nameof(Status));
    }

    public string PointSelectionLabel => ReferenceText.Pick("Seleccionar puntos admisibles automáticamente (nuevo protocolo)", "Automatically select admissible points (new protocol)");

    public string PointSelectionNotice => HasManualPointSelection
        ? ReferenceText.Pick("Selección automática sustituida explícitamente por una selección manual ligada a esta rampa. Reactivar la automática descarta ese borrador manual y exige otra confirmación; no cambia resultados anteriores.", "Automatic selection was explicitly replaced by a manual selection bound to this ramp. Re-enabling automatic selection discards that manual draft and requires another confirmation; previous results are unchanged.")
        : ReferenceText.Pick(
            SelectAdmissiblePoints
                ? "Se conserva el mayor número admisible de niveles, con controles de R², incertidumbre y cobertura de b. No se optimiza R² eliminando puntos a conveniencia. Se guardan los motivos de exclusión, N y los ajustes completo/seleccionado; muy pocos niveles útiles siguen bloqueados. Requiere confirmación nueva; no modifica resultados anteriores."
                : "Selección automática desactivada: se conserva el ajuste histórico. Activarla crea un protocolo y una huella nuevos; no cambia resultados anteriores ni confirma la identidad química.",
            SelectAdmissiblePoints
                ? "Retains the largest admissible number of levels, with checks on R², uncertainty and b coverage. It does not optimize R² by selectively deleting points. Exclusion reasons, N and full/selected fits are saved; too few useful levels remain blocked. Requires a new confirmation; previous results are unchanged."
                : "Automatic selection is off: the historical fit is retained. Enabling it creates a new protocol and footprint; it does not change previous results or confirm chemical identity.");

    public string ExtractionLabel => ReferenceText.Pick("Ventana original compartida con Prime", "Original window shared with Prime");
    public string HalfWidthLabel => ReferenceText.Pick("Semianchura fija ± (ppm)", "Fixed half-width ± (ppm)");

    public string ExtractionNotice => ReferenceText.Pick(
        SharedWindow
            ? "Media firmada de puntos Bruker originales dentro de la semianchura declarada, pesos fijos y ajuste no lineal común. Solo compatible con motores C#, no con MATLAB: antes de calcular, revise Motor de inversión y algoritmo; TRAIn nativo usa TRAIn, y la biblioteca C# local (api) exige un método compatible y como máximo 512 bins. Asignar o propagar no cambia automáticamente esa receta. Cambiar anchura o centro requiere nueva confirmación y otra huella; no es el mismo protocolo de extracción ni cambia resultados anteriores. Predeterminado para una referencia nueva: ±0,02 ppm."
            : "Protocolo histórico: punto original seleccionado. No es equivalente a una media de ventana; la semianchura no se aplica.",
        SharedWindow
            ? "Signed mean of original Bruker points within the declared half-width, fixed weights and shared nonlinear fit. Compatible only with C# engines, not MATLAB: before calculating, review Inversion engine and algorithm; native TRAIn uses TRAIn, and the local C# library (api) requires a compatible method and at most 512 bins. Assignment or propagation does not change that recipe automatically. Changing width or centre requires new confirmation and a different footprint; it is not the same extraction protocol and does not change previous results. New-reference default: ±0.02 ppm."
            : "Historical protocol: selected original point. Not equivalent to a window mean; the half-width is not applied.");

    public int ScopeIndex
    {
        get => _scopeIndex;
        set
        {
            // Values outside 0–2 are ignored without notice, which keeps TargetCount inside
            // _scopeCounts.
            if (value is < 0 or > 2) return;
            if (!SetProperty(ref _scopeIndex, value)) return;
            Acknowledged = false;
            RefreshReview();
            OnPropertyChanged(nameof(ScopeHint));
        }
    }

    public string ScopeLabel => ReferenceText.Pick("Aplicar referencia a", "Apply reference to");
    /// <summary>
    /// Scope count for the current choice. For example, counts [1, 4, 9] with ScopeIndex 2 give 9
    /// ramps.
    /// </summary>
    public int TargetCount => _scopeCounts[ScopeIndex];
    public string ScopeHint => ReferenceText.Pick(
        $"{TargetCount} rampa(s). Se reconocerá cada espectro dentro del entorno de búsqueda configurado. Coincidencias ambiguas o ausentes bloquearán esa rampa. No cambia picos de resina, pesadas ni resultados existentes.",
        $"{TargetCount} ramp(s). Each spectrum is recognized within the configured search window. Ambiguous or missing matches block that ramp. Analyte peaks, masses and existing results stay unchanged.");

    public void ConfigureScope(int selectedIndex, int[] counts)
    {
        // Exactly three counts are required and each must be at least 1. That holds the range
        // TargetCount and the texts rely on.
        if (counts.Length != 3 || counts.Any(n => n < 1))
            throw new ArgumentException("Three positive scope counts are required.");
        // The array is copied, so later changes to the caller's array do not change the counts.
        _scopeCounts = counts.ToArray();
        // An out-of-range index is clamped rather than ignored, for example 5 becomes 2. The
        // ScopeIndex setter only resets state on a change, so the resets below are repeated here
        // to cover new counts at the same index.
        ScopeIndex = Math.Clamp(selectedIndex, 0, 2);
        Acknowledged = false;
        OnPropertyChanged(nameof(Scopes));
        OnPropertyChanged(nameof(ScopeHint));
        RefreshReview();
    }

    public int TabIndex
    {
        get => _tabIndex;
        // Changing tabs withdraws the confirmation, because only tab 0 can assign.
        set { if (SetProperty(ref _tabIndex, value)) { Acknowledged = false; RefreshReview(); } }
    }

    public bool CanEditReview => TabIndex == 0 && Selected is not null;

    public string ReviewTarget => TabIndex != 0
        ? ReferenceText.Pick("Catálogo de consulta: vuelva a Candidatas para asignar un pico.", "Browse-only catalogue: return to Candidates to assign a peak.")
        : Selected is not { } c
            ? ReferenceText.Pick("Ningún pico seleccionado", "No peak selected")
            : ReferenceText.Pick($"Revisando {c.Name} · {c.PpmDisplay} ppm", $"Reviewing {c.Name} · {c.PpmDisplay} ppm");

    /// <summary>
    /// The reset order matters. The SharedWindow, HalfWidthPpm and SelectAdmissiblePoints setters
    /// below can each clear _manualSelection, so the saved manual selection is restored only after
    /// all of them have run.
    /// </summary>
    public ReferenceCandidate? Selected
    {
        get => _selected;
        set
        {
            if (!SetProperty(ref _selected, value)) return;
            _manualSelection = null;
            _pointReviewPolicy = null;
            // Radius is taken from the catalogue definition, with up to three decimals in the UI
            // culture, or left empty when there is none. The Radius setter also clears the
            // acknowledgement.
            Radius = value?.Definition.RadiusAngstrom?.ToString("0.###", UiText.Culture) ?? "";
            Acknowledged = false; Note = "";
            // Looks for a reference already on the sample by label. The definition id "ttms-lab"
            // maps to "TTMS" and "cdcl3" maps to "CDCl3"; any other id uses the definition name.
            // The match ignores case and the first one wins. With no candidate the label is null,
            // and no reference matches.
            var existing = Scan?.Sample.References.FirstOrDefault(r => r.Label.Equals(
                value?.Definition.Id == "ttms-lab" ? "TTMS"
                : value?.Definition.Id == "cdcl3" ? "CDCl3" : value?.Definition.Name,
                StringComparison.OrdinalIgnoreCase));
            // Without an existing reference, primary use is preselected only when the candidate is
            // the primary suggestion.
            UseAsPrimary = existing?.IsPrimary ?? (value is not null && value == Suggestions.Primary);
            // The window stays off only when an existing reference was saved without an
            // extraction, that is, with the historical single-point protocol.
            SharedWindow = existing is null || existing.Extraction is not null;
            // "R" gives a round-trip string in the UI culture. TryHalfWidth turns a comma into a
            // dot, so a culture that writes "0,02" still parses as 0.02.
            HalfWidthPpm = (existing?.Extraction?.HalfWidthPpm ?? 0.02)
                .ToString("R", UiText.Culture);
            _existingPointSelection = existing?.Extraction?.PointSelection;
            _pointReviewPolicy = existing?.Extraction?.ManualSelection?.Evidence.Policy
                ?? _existingPointSelection;
            // Automatic selection is turned on only when the existing extraction stored an
            // automatic policy.
            SelectAdmissiblePoints = _existingPointSelection is not null;
            _manualSelection = existing?.Extraction?.ManualSelection;
            // These properties depend on Selected but are not raised by RefreshReview.
            foreach (var name in new[] { "Details", "Sources", "LocalPpm", "LocalIntensity", "DecayX", "DecayY",
                "SelectedCandidateLabel", "SuggestedCandidateLabel", "HistoricalDiagnosticNotice", "DiagnosticProtocolNotice" })
                OnPropertyChanged(name);
            RefreshReview();
            // Raised only after every restored setting is in place, so handlers see the final
            // state.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? SelectionChanged;

    public InternalReferenceDefinition? CatalogueEntry
    {
        get => _catalogueEntry;
        set { if (SetProperty(ref _catalogueEntry, value)) OnPropertyChanged(nameof(CatalogueDetails)); }
    }
    public string Radius
    {
        get => _radius;
        set { if (SetProperty(ref _radius, value)) { Acknowledged = false; RefreshReview(); } }
    }
    public string Note
    {
        get => _note;
        set { if (SetProperty(ref _note, value)) RefreshReview(); }
    }
    /// <summary>
    /// Assigning Status ends tracking of the manual notice. If the new value equals the stored
    /// _status, SetProperty raises nothing, yet the shown text changes from the notice to _status,
    /// so the change is raised by hand.
    /// </summary>
    public string Status { get => _statusTracksManualSelection ? ManualPointSelectionNotice : _status; set { bool restore = _statusTracksManualSelection; _statusTracksManualSelection = false; if (!SetProperty(ref _status, value) && restore) OnPropertyChanged(nameof(Status)); } }
    public bool Acknowledged
    {
        get => _acknowledged;
        set { if (SetProperty(ref _acknowledged, value)) RefreshReview(); }
    }
    public bool UseAsPrimary
    {
        get => _useAsPrimary;
        set { if (SetProperty(ref _useAsPrimary, value)) { Acknowledged = false; RefreshReview(); } }
    }

    public bool CompatibleOnly
    {
        get => _compatibleOnly;
        // Changing the filter rebuilds the list. That reselects a candidate and therefore resets
        // note, radius and acknowledgement.
        set { if (SetProperty(ref _compatibleOnly, value)) RefreshCandidates(); }
    }

    public string Context => Scan?.Context ?? ReferenceText.Pick("Leyendo rampa…", "Reading ramp…");
    public string Message => Scan?.Message ?? "";
    /// <summary>
    /// Suggestions are shown only for proton scans whose solvent is exactly "CDCl3".
    /// </summary>
    public string SuggestionSummary =>
        Scan is { IsProton: true, Solvent: "CDCl3" } ? Suggestions.Summary : ReferenceText.Pick("Sin propuesta automática: revise núcleo y matriz. El catálogo sigue disponible para consulta.", "No automatic proposal: review nucleus and matrix. The catalogue remains available for reference.");
    public string SuggestionExplanation =>
        Scan is { IsProton: true, Solvent: "CDCl3" } ? Suggestions.Explanation : ReferenceText.Pick("Las coincidencias son orientativas. El modelo actual no permite asignar desde este asistente sin confirmar una matriz CDCl3 y espectros de protón.", "Matches are tentative. The current model does not allow assignment from this assistant without a confirmed CDCl3 matrix and proton spectra.");
    public string PrimarySuggestionLabel =>
        Suggestions.Primary is null
            ? ReferenceText.Pick("Sin TTMS único", "No unique TTMS")
            : ReferenceText.Pick($"Ver TTMS · {Suggestions.Primary.PpmDisplay} ppm",
            $"View TTMS · {Suggestions.Primary.PpmDisplay} ppm");
    public string ControlSuggestionLabel =>
        Suggestions.Control is null
            ? ReferenceText.Pick("Sin control único", "No unique control")
            : ReferenceText.Pick($"Ver control CDCl3 · {Suggestions.Control.PpmDisplay} ppm",
            $"View CDCl3 control · {Suggestions.Control.PpmDisplay} ppm");
    public string Details =>
        Selected is not { } c ? ReferenceText.Pick("Seleccione una candidata. Ninguna se añade hasta confirmar identidad y radio.", "Select a candidate. None is added until identity and radius are confirmed.")
        : string.Join("\n\n", c.Definition.IdentityDisplay, c.Definition.Evidence, c.Definition.Conditions, c.Diagnostic,
            ReferenceText.Pick($"Anchura estimada: {c.WidthPpm.ToString("0.0000", UiText.Culture)} ppm · S/R ≈ {c.SignalToNoise:0} · {c.Attenuation.Points} puntos de atenuación.", $"Estimated width: {c.WidthPpm.ToString("0.0000", UiText.Culture)} ppm · S/N ≈ {c.SignalToNoise:0} · {c.Attenuation.Points} attenuation points."),
            c.SlopeRatioToAnalytes is double ratio
                ? ReferenceText.Pick("|m| / mediana de muestra = " + ratio.ToString("0.00", UiText.Culture) + " (solo comparación).",
                    "|m| / analyte median = " + ratio.ToString("0.00", UiText.Culture) + " (comparison only).")
                : "");
    public string CatalogueDetails =>
        CatalogueEntry is null ? "" : string.Join("\n\n", CatalogueEntry.IdentityDisplay, CatalogueEntry.SolventDisplay,
            CatalogueEntry.Evidence, CatalogueEntry.Conditions, string.Join("\n", CatalogueEntry.Sources));
    public string[] Sources => Selected?.Definition.Sources ?? [];
    /// <summary>
    /// Both arrays come from the same indices, so they stay aligned point for point. Scan! is only
    /// reached when LocalIndices is not empty, which needs a scan.
    /// </summary>
    public double[] LocalPpm => LocalIndices.Select(i => Scan!.Spectrum.Ppm[i]).ToArray();
    public double[] LocalIntensity => LocalIndices.Select(i => Scan!.Spectrum.Intensity[i]).ToArray();
    /// <summary>
    /// Keeps the spectrum points within 0.3 ppm of the selected candidate. For a candidate at 0.00
    /// ppm, points from −0.30 to 0.30 are kept.
    /// </summary>
    private IEnumerable<int> LocalIndices => Scan is null || Selected is null ? Array.Empty<int>() :
        Enumerable.Range(0, Scan.Spectrum.Ppm.Length).Where(i => Math.Abs(Scan.Spectrum.Ppm[i] - Selected.Ppm) <= .3);
    public double[] DecayX => Selected?.Attenuation.G2 ?? [];
    public string DecayXAxisTitle => Scan?.EncodingXAxisTitle ?? "(G / 100)²";
    public double[] DecayY => Selected?.Attenuation.LogSignal ?? [];

    /// <summary>
    /// Trims the text, turns a comma into a dot and parses with the invariant culture. The result
    /// must be finite and above zero. "1,5" gives 1.5, while "1.000,5" becomes "1.000.5" and fails.
    /// </summary>
    public bool TryRadius(out double value) => double.TryParse(Radius.Trim().Replace(',', '.'),
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value) && value > 0;

    /// <summary>
    /// Same parsing, with the range (0, 1] ppm: "0" fails, "1" passes and "1.01" fails.
    /// </summary>
    public bool TryHalfWidth(out double value) => double.TryParse(HalfWidthPpm.Trim().Replace(',', '.'),
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value) && value > 0 && value <= 1;

    /// <summary>
    /// When ReferenceReview accepts the entered radius as the catalogue radius, the catalogue
    /// protocol applies. Otherwise the radius counts as custom and needs a source note of at least
    /// 15 characters.
    /// </summary>
    public bool UsesCatalogueProtocol => Selected is { } c && TryRadius(out var r) && ReferenceReview.UsesCatalogueRadius(c, r);
    public string NoteLabel => UsesCatalogueProtocol
        ? ReferenceText.Pick("Observaciones (opcional; se guardan el protocolo, el Rh y su confirmación)", "Notes (optional; protocol, Rh and your confirmation are retained)")
        : ReferenceText.Pick("Fuente y condiciones del Rh personalizado (mínimo 15 caracteres)", "Source and conditions of the custom Rh (at least 15 characters)");
    public string AcknowledgementLabel => ScopeIndex <= 0
        ? ReferenceText.Pick("Confirmo que este pico es la referencia indicada y acepto el Rh y sus condiciones para esta muestra.", "I confirm this peak is the stated reference and accept its Rh and conditions for this sample.")
        : ReferenceText.Pick($"Confirmo que esta referencia está presente y acepto el Rh y sus condiciones en las {TargetCount} rampas del alcance elegido; autorizo su asignación si la coincidencia es única.", $"I confirm this reference is present and accept its Rh and conditions in the {TargetCount} ramps of the selected scope; assign it when the match is unique.");
    public string PrimaryRoleLabel => ReferenceText.Pick("Usar para la corrección principal", "Use for primary correction");
    public string ConfirmLabel => UseAsPrimary
        ? ReferenceText.Pick("Asignar referencia principal", "Assign primary reference")
        : ReferenceText.Pick("Asignar como control", "Assign as control");
    /// <summary>
    /// Returns the first failing condition, in the same order as the gates in CanConfirm. Confirm
    /// and ReadExtraction use this text as their exception message.
    /// </summary>
    public string ConfirmationHint
    {
        get
        {
            if (TabIndex != 0) return ReferenceText.Pick("Vuelva a Candidatas para asignar un pico.", "Return to Candidates to assign a peak.");
            if (Scan is null || Selected is null) return ReferenceText.Pick("Seleccione una candidata.", "Select a candidate.");
            if (Scan.Solvent != "CDCl3" || !Selected.SolventMatches) return ReferenceText.Pick("Solo consulta: matriz no compatible con el modelo actual.", "Browse only: matrix incompatible with the current model.");
            if (Selected.OverlapsAnalyte) return ReferenceText.Pick("Bloqueado: este pico ya es una señal de muestra. Revise su selección.", "Blocked: this peak is already an analyte signal. Review your selection.");
            if (!TryRadius(out _)) return ReferenceText.Pick("Introduzca un Rh válido y positivo.", "Enter a valid positive Rh.");
            if (SharedWindow && !TryHalfWidth(out _)) return ReferenceText.Pick("Introduzca una semianchura finita mayor que 0 y menor o igual que 1 ppm.", "Enter a finite half-width greater than 0 and no larger than 1 ppm.");
            // A manual selection is valid for this ramp only, so any wider scope blocks
            // confirmation.
            if (HasManualPointSelection && ScopeIndex != 0)
                return ReferenceText.Pick("La selección manual pertenece sólo a esta rampa. Elija «Solo esta rampa»; las demás requieren su propia revisión de puntos.", "The manual selection belongs only to this ramp. Choose «This ramp only»; the others require their own point review.");
            if (!UsesCatalogueProtocol && Note.Trim().Length < 15)
                return ReferenceText.Pick("Falta indicar la fuente del Rh personalizado (mínimo 15 caracteres).", "A source for the custom Rh is required (at least 15 characters).");
            if (!Acknowledged) return ReferenceText.Pick("Para asignar, marque la confirmación de identidad y Rh.", "To assign, tick the identity and Rh confirmation.");
            if (!UseAsPrimary)
                return ReferenceText.Pick($"Listo: añadirá un control en {TargetCount} rampa(s); no cambiará la principal.", $"Ready: add a control in {TargetCount} ramp(s); leave the primary unchanged.");
            return ReferenceText.Pick($"Listo: asignará la referencia principal en {TargetCount} rampa(s), tras comprobarlas.", $"Ready: assign the primary reference in {TargetCount} ramp(s), after checking each.");
        }
    }

    /// <summary>
    /// The half-width only has to parse when the shared window is on; the historical protocol
    /// ignores it.
    /// </summary>
    public bool CanConfirm =>
        TabIndex == 0 && Scan is { Solvent: "CDCl3" } && Selected is { SolventMatches: true, OverlapsAnalyte: false } && Acknowledged &&
        TryRadius(out _) && (!SharedWindow || TryHalfWidth(out _)) && (!HasManualPointSelection || ScopeIndex == 0) &&
        (UsesCatalogueProtocol || Note.Trim().Length >= 15);

    /// <summary>
    /// Raises every derived review property, Status included, after any change that affects
    /// confirmation.
    /// </summary>
    private void RefreshReview() { foreach (var n in new[] { "CanConfirm", "CanEditReview",
        "CanEditHalfWidth", "ReviewTarget",
        "UsesCatalogueProtocol", "NoteLabel", "AcknowledgementLabel", "PrimaryRoleLabel", "ConfirmLabel",
        "ConfirmationHint", "PointSelectionLabel", "PointSelectionNotice", "CanReviewFitPoints",
        "HasManualPointSelection", "ManualPointSelectionNotice", "DiagnosticProtocolNotice", "Status" }) OnPropertyChanged(n); }

    /// <summary>
    /// Texts come from ReferenceText.Pick at read time, so switching language only needs these
    /// properties and each scope choice to be raised again.
    /// </summary>
    public void RefreshDisplayLanguage()
    {
        foreach (var scope in Scopes)
            scope.RefreshDisplayLanguage();
        foreach (var n in new[] { "ScopeLabel", "ScopeHint", "ReviewTarget", "Context", "Message",
            "SuggestionSummary", "SuggestionExplanation", "PrimarySuggestionLabel",
            "ControlSuggestionLabel", "Details", "CatalogueDetails", "NoteLabel",
            "AcknowledgementLabel", "PrimaryRoleLabel", "ConfirmLabel", "ConfirmationHint",
            "CandidateCount", "ExtractionLabel", "HalfWidthLabel", "ExtractionNotice", "PointSelectionLabel",
            "PointSelectionNotice", "ManualPointSelectionNotice", "SelectedCandidateLabel",
            "SuggestedCandidateLabel", "HistoricalDiagnosticNotice", "DiagnosticProtocolNotice",
            "PreviousRampHint", "Status" })
            OnPropertyChanged(n);
    }

    /// <summary>
    /// Suggestions must be replaced before RefreshCandidates, because candidate order and the
    /// default selection read them.
    /// </summary>
    public void Load(ReferenceScan scan)
    {
        Scan = scan;
        _previousRamp = null;
        Suggestions = ReferenceSuggestions.Create(scan);
        // The filter is set through the field to avoid an early rebuild, and raised in the loop
        // below. It is on unless the scan reports an empty solvent.
        _compatibleOnly = scan.Solvent != "";
        OnPropertyChanged(nameof(Scan)); OnPropertyChanged(nameof(PreviousRampHint));
        OnPropertyChanged(nameof(DecayXAxisTitle));
        foreach (var s in new[] { "CompatibleOnly", "Context", "Message", "SuggestionSummary", "SuggestionExplanation", "PrimarySuggestionLabel", "ControlSuggestionLabel" })
            OnPropertyChanged(s);
        SelectPrimarySuggestionCommand.RaiseCanExecuteChanged();
        SelectControlSuggestionCommand.RaiseCanExecuteChanged();
        RefreshCandidates();
        // Status is assigned last, which also ends any tracking of the manual notice.
        Status = ReferenceText.Pick("Elija el alcance y confirme. Asignar no recalcula los resultados.", "Choose the scope and confirm. Assignment does not recalculate results.");
    }

    private void RefreshCandidates()
    {
        // Selected is cleared before the rebuild and set again after it. The setter therefore runs
        // again even when the same candidate returns, and resets its review state.
        var previous = Selected;
        Selected = null;
        Candidates.Clear();
        if (Scan is not null)
            foreach (var candidate in Scan.Candidates.Where(c => !CompatibleOnly || c.SolventMatches)
                .OrderBy(c => ReferenceEquals(c, Suggestions.Primary) ? 0 : ReferenceEquals(c, Suggestions.Control) ? 1 : 2))
                Candidates.Add(candidate);
        // Falls back to the primary suggestion, then the control suggestion, when the previous
        // selection was filtered out. If neither exists, nothing is selected.
        Selected = previous is not null && Candidates.Contains(previous) ? previous : Suggestions.Primary ?? Suggestions.Control;
        OnPropertyChanged(nameof(CandidateCount));
    }

    public string CandidateCount => ReferenceText.Pick($"{Candidates.Count} coincidencias · propuestas al principio",
        $"{Candidates.Count} matches · proposals first");

    /// <summary>
    /// Returns null for the historical protocol. Otherwise builds the window spec from the
    /// candidate's ppm and the parsed half-width.
    /// </summary>
    private ReferenceExtractionSpec? ReadExtraction(ReferenceCandidate selected)
    {
        if (!SharedWindow) return null;
        if (!TryHalfWidth(out var halfWidth)) throw new InvalidOperationException(ConfirmationHint);
        var spec = new ReferenceExtractionSpec
        {
            CenterPpm = selected.Ppm,
            HalfWidthPpm = halfWidth,
            PointSelection = _manualSelection is null && SelectAdmissiblePoints
                ? _pointReviewPolicy ?? _existingPointSelection ?? new ReferencePointSelectionPolicy() : null,
            ManualSelection = _manualSelection
        };
        // The spec is validated before it is returned, so an invalid combination throws here
        // rather than during confirmation.
        spec.Validate();
        return spec;
    }

    /// <summary>
    /// Checks the same gate as CanConfirm before reading the extraction, then confirms through the
    /// catalogue or custom-Rh path chosen by UsesCatalogueProtocol.
    /// </summary>
    public ReferenceSelection Confirm()
    {
        if (!CanConfirm || Scan is null || Selected is null ||
            !TryRadius(out var radius)) throw new InvalidOperationException(ConfirmationHint);
        var extraction = ReadExtraction(Selected);
        var set = UsesCatalogueProtocol
            ? ReferenceReview.ConfirmCatalogueProtocol(Scan, Selected, radius, Note, Acknowledged, extraction)
            : ReferenceReview.Confirm(Scan, Selected, radius, Note, Acknowledged, extraction);
        set.IsPrimary = UseAsPrimary;
        // The primary request and a fixed suggestion tag are recorded with the review.
        set.Review.RequestedPrimary = UseAsPrimary; set.Review.SuggestionVersion = "reference-suggestions.v1";
        return set;
    }

    /// <summary>
    /// Copies every value it needs on the calling thread, so the background work never reads
    /// view-model state that may change in the meantime. ReadExtraction also runs before Task.Run,
    /// so its errors throw straight away instead of inside the returned task.
    /// </summary>
    public Task<ReferenceSelection> ConfirmAsync()
    {
        if (!CanConfirm || Scan is null || Selected is null ||
            !TryRadius(out var radius)) throw new InvalidOperationException(ConfirmationHint);
        var scan = Scan; var selected = Selected; bool catalogue = UsesCatalogueProtocol;
        var note = Note; bool acknowledged = Acknowledged; bool primary = UseAsPrimary;
        var extraction = ReadExtraction(selected);
        return Task.Run(() =>
        {
            var set = catalogue
                ? ReferenceReview.ConfirmCatalogueProtocol(scan, selected, radius, note, acknowledged, extraction)
                : ReferenceReview.Confirm(scan, selected, radius, note, acknowledged, extraction);
            set.IsPrimary = primary;
            set.Review.RequestedPrimary = primary; set.Review.SuggestionVersion = "reference-suggestions.v1";
            return set;
        });
    }
}
