/*
 * Fits, loads and shows a one-dimensional Gaussian decomposition of the active lateral projection
 * of a DOSY/MwOSY map, then builds the per-band evidence and documentary hypotheses that the
 * inspector and the assistant use. QueueProjection defers an automatic start.
 * FitProjectionCoreAsync and LoadProjectionAsync run the heavy work on the thread pool under the
 * shared _busy flag and _cts source, and publish only if a captured MapPublication is still
 * current. Publishing calls Plot.SetProjection and then RefreshProjection, which rebuilds the band
 * list, the note and the residual plot and ends by calling ProjectionSelection. That method fills
 * the inspector and stores _bandAdviceText and _bandDocuments, which ProjectionAdvice reads.
 * _syncBands stops ProjectionSelection from re-entering while the selectors are rebuilt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTor.App.Controls;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.App.Views;

public sealed partial class DosyWindow
{
    // Resolves and publishes the active projection model in the band selector, the projection note and the residual plot. Residual sources are not projectable.
    private void RefreshProjection()
    {
        // The field-review notice is refreshed first and apart from the model, so it also updates
        // when no projection fit exists.
        RefreshFieldReviewNotice();
        // ProjectionSelection returns at once while this flag is set, so clearing and refilling
        // _bandChoice below cannot trigger a partial inspector rebuild. The finally block always
        // clears the flag.
        _syncBands = true;
        try
        {
            _bandChoice.Items.Clear();
            // Entry 0 stands for all bands, so band k sits at combo index k + 1. This offset is
            // used again when SelectedIndex is set below.
            _bandChoice.Items.Add(T("Todas las bandas", "All bands"));
            // The unit label depends on the axis mode: "DOSY" gives diffusion-coefficient units,
            // any other mode gives apparent daltons. An AreaFraction of 0.1234 prints as about
            // 12.3 % with P1.
            if (ProjectionModel is { } model) foreach (var band in model.Bands)
                _bandChoice.Items.Add(
                    $"{band.Id} · {band.Center:G4} {(model.AxisMode == "DOSY" ? "×10⁻⁹ m²/s" : T("Da aparente", "Da apparent"))} · {band.AreaFraction:P1}");
            // A selected band of -1, meaning none, maps to entry 0, the all-bands item.
            _bandChoice.SelectedIndex = Plot.SelectedProjectionBand + 1;
            if (ProjectionModel is { } fit)
            {
                _projectionNote.Text = T("Fuente: ", "Source: ") +
                                       (fit.SourceRepresentation == "model" ? T("modelo + señal no ajustada", "model + unmodelled signal") : T("mapa original", "original map")) +
                                       " · " + fit.Summary(UiText.Language) + $" · {fit.Seconds:F2} s";
                // For a dictionary-marginal fit, the historical-diagnostic warning is put in front
                // of the source text already set above, not in place of it.
                if (fit.IsDictionaryMarginal)
                    _projectionNote.Text = T("Diagnóstico histórico: marginal de átomos 2D, no componentes gaussianos 1D. Pulse Recalcular componentes de la proyección lateral para crear un ajuste nuevo; el archivo anterior se conserva. ", "Historical diagnostic: 2D-atom marginal, not 1D Gaussian components. Click Recalculate lateral projection components to create a new fit; the previous file is retained. ") + _projectionNote.Text;
                // Only finite, strictly positive axis points are kept, because the x values are
                // log10. The kept indices are then sorted by axis value. For example, Axis = [2,
                // 0, 1] keeps indices 0 and 2 and orders them as [2, 0].
                int[] valid = System.Linq.Enumerable.Range(0, fit.Axis.Length).Where(i => double.IsFinite(fit.Axis[i]) && fit.Axis[i] > 0).OrderBy(i => fit.Axis[i]).ToArray();
                _projectionResidual.XValues = valid.Select(i => Math.Log10(fit.Axis[i])).ToArray();
                // Each residual is divided by the largest observed value. The 1e-280 floor
                // prevents a zero or negative divisor when the observed maximum is not positive.
                // Because Enumerable.Max is used, an empty Observed array would throw.
                _projectionResidual.YValues = valid.Select(i => fit.Residual[i] / Math.Max(1e-280, fit.Observed.Max())).ToArray();
                // The secondary series is reset to zeros of the same length, so it stays aligned
                // with the new x values.
                _projectionResidual.SecondaryYValues = new double[valid.Length];
            }
            else
            {
                // With no model, the note explains why. Signed residual data cannot be decomposed,
                // so the residual view gets its own message.
                _projectionNote.Text = Plot.Representation == "residual" ? T("Los residuos tienen signo: seleccione Original o Modelo para descomponer.", "Residuals are signed: select Original or Model to decompose.") : T("Descompone la proyección activa (Original o Modelo), sin umbral visual. Cambiar representación, modelo, mapa o escala invalida el ajuste.", "Fits the active projection (Original or Model), without visual threshold. Changing representation, field, map or axis invalidates the fit.");
                _projectionResidual.XValues = [];
                _projectionResidual.YValues = [];
            }
        }
        finally { _syncBands = false; }
        // Control enablement is applied again after the rebuild, because the fit, open and band
        // controls depend on whether ProjectionModel now exists.
        SetProjectionBusy(_busy);
        // This call comes after the finally has cleared _syncBands; otherwise the guard in
        // ProjectionSelection would skip it and the inspector would stay stale.
        ProjectionSelection(Plot.SelectedProjectionBand, Plot.SelectedCrossPeak);
    }
    private void RefreshFieldReviewNotice()
    {
        _fieldReviewNotice.Text = Plot.GaussianFieldReviewText;
        // The notice takes up layout space only when Plot supplies non-empty review text.
        _fieldReviewNotice.Visibility = _fieldReviewNotice.Text.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
        _fieldReviewNotice.ToolTip = T("Aviso del modelado visual, separado del solver de inversión y de la validación experimental. La proyección azul es el total, no una gaussiana individual.", "Visual-modelling warning, separate from inversion-solver and experimental validation. The blue projection is the total, not one individual Gaussian.");
    }

    // Enables or disables the decomposition settings and the projection and band controls.
    private void SetProjectionBusy(bool busy)
    {
        // Only the settings that exist in _fields are toggled; names missing from the map are
        // skipped without error.
        foreach (var name in new[] { "projectionMax", "projectionCount", "projectionError", "projectionProminence", "projectionLocalProminence" })
            if (_fields.TryGetValue(name, out var field)) field.IsEnabled = !busy;
        _fitProjection.Content = T("Recalcular componentes de la proyección lateral", "Recalculate lateral projection components");
        // Fit and open share one condition: not busy, a result present, a valid view and a
        // non-residual representation. EnsureProjectionAsync and the worker guards check the same
        // things.
        _fitProjection.IsEnabled = _openProjection.IsEnabled = !busy && Result != null && _viewValid && Plot.Representation != "residual";
        _bandChoice.IsEnabled = !busy && ProjectionModel != null;
        _bandPeaks.IsEnabled = !busy;
        RefreshProjectionComponentControls();
    }
    /// <summary>
    /// index is a zero-based band index, with -1 meaning no band. peak is an optional cross peak
    /// inside that band. The method rebuilds the selector, the detail text, the hypothesis panel
    /// and the stored assistant evidence.
    /// </summary>
    private void ProjectionSelection(int index, DosyCrossPeak? peak)
    {
        // A call made during a rebuild is ignored. The flag is also set here, so selection events
        // raised by the control changes below do not recurse.
        if (_syncBands) return;
        _syncBands = true;
        try
        {
            _bandChoice.SelectedIndex = index + 1;
            _bandPeaks.Items.Clear();
            _bandHypotheses.Children.Clear();
            // The advice text and documents are cleared before the early return, so
            // ProjectionAdvice never reports evidence from a band that was previously selected.
            _bandAdviceText = "";
            _bandDocuments = [];
            _bandInspector.Visibility = ProjectionModel == null ? Visibility.Collapsed : Visibility.Visible;
            _bandInspector.Header = T("Asignaciones posibles · polímeros / resinas · Beatrix", "Possible assignments · polymers / resins · Beatrix");
            // With no model, no result or no selected band, only the guidance text remains and the
            // inspector is collapsed.
            if (ProjectionModel is not { } model || Result is not { } map || index < 0)
            {
                // Without a selected band there is no hypothesis to show, so collapse the inspector.
                _bandDetail.Text = T("Seleccione una curva de la proyección o una banda en la lista; después pulse un máximo marcado del mapa. Color: componente; gris discontinuo: suma ajustada; azul: proyección activa.", "Select a projection curve or a band from the list; then click a marked maximum in the map. Colour: component; grey dashed: fitted sum; blue: active projection.");
                _bandInspector.IsExpanded = false;
                return;
            }

            var band = model.Bands[index];
            _bandInspector.IsExpanded = true;
            _bandInspector.Header = $"Beatrix · {band.Id} · {T("error de proyección", "projection error")} {model.RelativeError:P1}" +
                                    (model.Status == "review_residuals" ? T(" · revisar residuo", " · review residual") : model.Status == "review_morphology" ? T(" · revisar soporte/estabilidad", " · review support/stability") : T(" · ajuste descriptivo", " · descriptive fit"));
            // The first entry holds a null peak, meaning the whole band. Peak k of the band is
            // therefore at list index k + 1.
            _bandPeaks.Items.Add(new PeakItem(null, T("Toda la banda", "Whole band")));
            foreach (var p in band.Peaks) _bandPeaks.Items.Add(new PeakItem(p, $"δ {p.Ppm:F4} · {p.BandShare:P0}"));
            // If peak is not in band.Peaks, IndexOf returns -1 and the selection falls back to 0,
            // the whole band.
            _bandPeaks.SelectedIndex = peak == null ? 0 : Array.IndexOf(band.Peaks, peak) + 1;
            // The detail line lists area fraction and maxima count. A band with exactly 80 peaks
            // is labelled as having reached the list cap. Overlap and boundary flags add their
            // caveats.
            _bandDetail.Text = $"{band.Id} · {T("área de señal", "signal area")} {band.AreaFraction:P1} · {band.Peaks.Length} {T("máximos", "maxima")}" +
                               (band.Peaks.Length == 80 ? T(" (límite de lista)", " (list cap)") : "") + (band.Overlap ? T(" · solapamiento: separación ambigua", " · overlap: ambiguous separation") : "") +
                               (band.Boundary ? T(" · borde/resolución limitante", " · boundary/resolution limited") : "");
            // Projection statistics are added only for bands that are not censored-continuous.
            // Band evidence is appended in every case.
            if (!band.IsCensoredContinuous)
                _bandDetail.Text += "\n" + DosyProjectionStatistics
                    .Calculate(model, index, map, Plot.Corrected)
                    .Describe(model.AxisMode, UiText.Language);
            _bandDetail.Text += "\n" + model.BandEvidenceDescription(index, UiText.Language);
            // When a peak is chosen, its local description is placed before the band details,
            // separated by a blank line.
            if (peak is not null) _bandDetail.Text = Plot.LocalDescription(peak.Column) + "\n\n" + _bandDetail.Text;
            // A peak counts as a reference region when its column lies inside any of Plot's
            // reference regions.
            bool reference = peak is not null && Plot.ReferenceRegions.Any(r => r.Contains(peak.Column));
            var hyps = Plot.BandHypotheses(index, peak);
            string scope = peak == null ? T("banda completa", "whole band") : $"δ {peak.Ppm:F4} ppm";
            // none holds the scope line and catalogue caveats. It becomes the header text when
            // there are no hypotheses or the peak is a reference region; otherwise it appears only
            // in the trailing limits expander.
            string none = T("Beatrix · hipótesis documentales para ", "Beatrix · documentary hypotheses for ") + scope + "\n" +
                          (hyps.Length == 0 ? T("Sin coincidencias documentadas compatibles con estos ppm, núcleo y disolvente. No significa ausencia. Revise disolvente/metadatos y regiones acompañantes.", "No documented matches compatible with these ppm, nucleus and solvent. This does not prove absence. Review solvent/metadata and companion regions.") :
                              T("Coincidencias posibles, no identificaciones. Compruebe las demás señales, integrales y condiciones; no se asigna ninguna molécula automáticamente.", "Possible matches, not identifications. Check companion signals, integrals and conditions; no molecule is assigned automatically."));
            none += "\n" + DosyPolymerContext.Scope(UiText.Language);
            // This warning is added when the map has no attenuation data.
            if (map.Attenuation == null) none += "\n" + T("Mapa sin detector: revise las atenuaciones antes de interpretar bandas.", "Unscreened map: review attenuations before interpreting bands.");
            // A reference region replaces the whole text, including any unscreened-map warning,
            // because no global-band assignment is offered there.
            if (reference) none = T("Región de referencia: consulte su ajuste local. No se ofrecen asignaciones químicas de la banda global.", "Reference region: consult the local fit. Global-band chemical assignments are not offered.");
            _bandHypotheses.Children.Add(new TextBlock
            {
                Text = reference || hyps.Length == 0 ? none : T("Propuestas para polímeros/resinas · ", "Polymer/resin proposals · ") + scope + "\n" +
                       T("Prioridad contextual, no identificación. Abra cada propuesta para ver sus límites y señales acompañantes.", "Context priority, not identification. Open each proposal for limits and companion signals."),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.DarkSlateBlue,
                Margin = new Thickness(0, 0, 0, 4)
            });
            var docs = new List<AssistantDocument>();
            // The evidence list collects texts in display order. It is joined into _bandAdviceText
            // at the end for the assistant.
            List<string> evidence = [_bandDetail.Text, model.Summary(UiText.Language), none];
            var reviewedEvidence = Plot.BandReviewedEvidence(index, peak);
            string reviewedSummary = DosyAssignmentEvidence.Describe(reviewedEvidence, UiText.Language);
            // Reviewed assignment evidence is shown and recorded only when its description is
            // non-empty.
            if (reviewedSummary.Length > 0)
            {
                evidence.Add(reviewedSummary);
                _bandHypotheses.Children.Add(new TextBlock
                {
                    Text = reviewedSummary,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 8)
                });
                foreach (var reviewedCard in reviewedEvidence.Cards)
                    docs.Add(new AssistantDocument("REVIEWED_" + reviewedCard.Id, reviewedCard.Name,
                        ScientificEvidenceIntegration.Describe([reviewedCard], UiText.Language),
                        reviewedCard.Source, "reviewed_assignment_evidence"));
            }
            // A category header is emitted whenever a hypothesis's category differs from the one
            // before it. Entries of the same category that are not adjacent therefore get repeated
            // headers.
            string? group = null;
            foreach (var h in hyps)
            {
                if (group != h.Category)
                {
                    group = h.Category;
                    string label = DosyPolymerContext.CategoryLabel(group, UiText.Language);
                    evidence.Add(label);
                    _bandHypotheses.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Foreground = Brushes.DarkCyan, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 3) });
                }

                var hypothesisText = $"{h.Title} · {h.MatchedWindows}/{h.DocumentedWindows} {T("ventanas con máximos distintos compatibles (no puntuación de identidad)", "windows with distinct compatible maxima (not an identity score)")}\n{h.PolymerInterpretation}\n{h.Evidence}\n{h.Conditions}\n{h.Source}";
                evidence.Add(hypothesisText);
                // The document's source field joins the source text and the URL with a space.
                docs.Add(new AssistantDocument(h.Id, h.Title, hypothesisText, h.Source + " " + h.Url, "documentary_band_hypothesis"));
                var details = new StackPanel();
                details.Children.Add(new TextBlock { Text = hypothesisText, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 3, 4, 6) });
                // Each hypothesis starts expanded only when there are two or fewer, which keeps
                // long lists compact.
                var inspector = new Expander
                {
                    Header = new TextBlock { Text = $"{h.Title} · {h.MatchedWindows}/{h.DocumentedWindows} {T("ventanas · ver comprobaciones", "windows · review checks")}", TextWrapping = TextWrapping.Wrap },
                    Content = details,
                    IsExpanded = hyps.Length <= 2,
                    Margin = new Thickness(0, 3, 0, 6)
                };
                _bandHypotheses.Children.Add(inspector);
                // An open-source button is added only for an absolute URI whose scheme is https;
                // any other URL gets no button.
                if (Uri.TryCreate(h.Url, UriKind.Absolute, out var sourceUri) && sourceUri.Scheme == "https")
                {
                    var btn = new Button { Content = T("Abrir fuente", "Open source"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(6, 0, 0, 8) };
                    btn.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
                    // The URI is launched through the shell. Any exception is caught and its
                    // message is shown in the projection note instead of propagating.
                    btn.Click += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sourceUri.AbsoluteUri) { UseShellExecute = true }); } catch (Exception ex) { _projectionNote.Text = ex.Message; } };
                    details.Children.Add(btn);
                }
            }
            // The limits expander is added only when hypotheses exist, since otherwise none is
            // already the visible header text.
            if (hyps.Length > 0)
            {
                _bandHypotheses.Children.Add(new Expander
                {
                    Header = T("Alcance del catálogo y límites de interpretación", "Catalogue coverage and interpretation limits"),
                    Content = new TextBlock { Text = none, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) }
                });
            }
            _bandAdviceText = string.Join("\n", evidence);
            // Both fields are replaced together at the end, after the partial clears made at the
            // start.
            _bandDocuments = [.. docs];
        }
        finally { _syncBands = false; }
    }

    // Defers the projection start at Background priority so that, after a new global sketch or axis change (which revokes the old model), the automatic ensure is started once after the full result state has been installed. Repeated calls during fitting, cancellation or prior activity are no-ops.
    private void QueueProjection()
    {
        // Each precondition makes the call a no-op: busy, closing, already scheduled, a model
        // already present, no result, an invalid view, or a residual representation.
        if (_busy || _closing || _projectionScheduled || ProjectionModel != null || Result == null || !_viewValid || Plot.Representation == "residual") return;
        // The flag is set before dispatching and cleared when the callback starts, so calls made
        // before the Background-priority callback runs are ignored.
        _projectionScheduled = true;
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            _projectionScheduled = false;
            // When an automatic Gaussian field is requested but none exists yet, the field is
            // ensured first; otherwise the projection is fitted.
            if (AutomaticGaussianField && GaussianField == null) await EnsureAutomaticFieldAsync();
            else await EnsureProjectionAsync();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }
    /// <summary>
    /// All conditions are checked again when the deferred callback runs, because state may have
    /// changed since it was queued. Automatic fits pass false, so no band is auto-selected.
    /// </summary>
    private Task EnsureProjectionAsync() => !_closing && !_busy && ProjectionModel == null && Result != null && _viewValid && Plot.Representation != "residual" ? FitProjectionCoreAsync(false) : Task.CompletedTask;

    // Cancellable worker of model-specific 1D projection components. Locks _busy and map-changing UI during the computation; generation is captured with source map and model/projection metadata. On completion it checks window closing and generation, then publishes the DosyProjectionModel and updates the band selector. Cancellation and errors are reported in the projection note and keep the last complete fit.
    public async Task FitProjectionAsync() => await FitProjectionCoreAsync(true);
    /// <summary>
    /// selectLargestBand is true only for the public, user-started fit.
    /// </summary>
    private async Task FitProjectionCoreAsync(bool selectLargestBand)
    {
        // Options are read, validated and snapshotted before _busy is set. A validation exception
        // is still caught and shown in the note.
        if (_busy || Result is not { } map || !_viewValid) return;
        try
        {
            // The UI fields hold percentages, so each is divided by 100; for example, a target
            // error of 5 becomes 0.05.
            var options = new DosyProjectionOptions
            {
                DecompositionProtocol = "lateral-modes-v2-audited",
                MaximumComponents = Integer("projectionMax"),
                Components = Integer("projectionCount"),
                TargetError = Number("projectionError") / 100,
                MinimumProminenceFraction = Number("projectionProminence") / 100,
                MinimumRelativeProminence = Number("projectionLocalProminence") / 100
            };
            options.Validate();
            // Axis, axis mode, representation and field are copied so they can be compared after
            // the worker returns.
            var axis = Plot.AxisValues.ToArray();
            var axisMode = AxisMode;
            var representation = Plot.Representation;
            var field = GaussianField;

            _busy = true; _cts = new CancellationTokenSource(); SetBusy(true);
            // Capturing a publication increments the window generation, which makes any earlier
            // in-flight publication stale.
            var publication = CaptureMapPublication(_cts.Token);
            using var activity = WindowActivity.Begin(this, "Descomponiendo proyección DOSY/MwOSY", "Decomposing DOSY/MwOSY projection", () => _cts.Cancel(), detail: () => _projectionNote.Text);
            // Progress messages reach the note only while this publication is still current, so a
            // stale worker cannot overwrite newer text.
            var progress = MapPublicationProgress(publication, message => _projectionNote.Text = message);
            // The fit runs on the thread pool with the snapshots and the cancellation token.
            var model = await Task.Run(() => DosyProjectionFitter.Fit(map, axis, axisMode, options, progress, _cts.Token, field, representation));
            // This check throws OperationCanceledException when the result, generation,
            // fingerprint or revision has changed; the first catch turns it into the retained-fit
            // note.
            EnsureMapPublication(publication);
            // Axis, mode, representation and field changes are not part of the publication record,
            // so they are compared against the snapshots here.
            if (axisMode != AxisMode || !axis.SequenceEqual(Plot.AxisValues) || representation != Plot.Representation || field != GaussianField)
                throw new OperationCanceledException("Projection source changed before publication.", publication.Token);
            Plot.SetProjection(model); RefreshProjection();
            if (selectLargestBand)
                Plot.SelectProjectionBand(model.Bands.Length == 0 ? -1 : Enumerable.Range(0, model.Bands.Length).MaxBy(k => model.Bands[k].AreaFraction), null);
        }
        catch (OperationCanceledException) { _projectionNote.Text = T("Cancelado; se conserva el último ajuste completo.", "Cancelled; last complete fit retained."); }
        catch (Exception ex) { _projectionNote.Text = T("No se ha ajustado la proyección: ", "Projection not fitted: ") + ex.Message; }
        finally { _busy = false; _cts?.Dispose(); _cts = null; SetBusy(false); }
    }

    // Opens a saved decomposition asynchronously against the current generation; an incompatible recipe is refitted in memory. Errors/cancellation restore controls and keep both map and the last valid decomposition.
    public async Task LoadProjectionAsync(string path)
    {
        if (_busy || Result is not { } map || !_viewValid) return;
        // Here _busy and _cts are set before the try, so every failure after this point still
        // resets them in the finally.
        _busy = true; _cts = new CancellationTokenSource(); SetBusy(true);
        try
        {
            var publication = CaptureMapPublication(_cts.Token);
            using var activity = WindowActivity.Begin(this, "Abriendo descomposición", "Opening decomposition", () => _cts.Cancel());
            var axis = Plot.AxisValues.ToArray();
            var axisMode = AxisMode;
            var field = GaussianField;
            var representation = Plot.Representation;
            var model = await Task.Run(() => DosyProjectionModel.LoadAsync(path, map, axis, axisMode, field, representation));
            // A saved model whose recipe is not compatible is refitted from its stored options.
            // The saved file is not rewritten here.
            bool legacy = !model.IsRecipeCompatible;
            if (legacy)
                model = await Task.Run(() => DosyProjectionFitter.Fit(map, axis, axisMode, model.Options, progress: null, publication.Token, field, representation));
            EnsureMapPublication(publication);
            if (axisMode != AxisMode || !axis.SequenceEqual(Plot.AxisValues) || representation != Plot.Representation || field != GaussianField)
                throw new OperationCanceledException("Projection source changed before publication.", publication.Token);

            Plot.SetProjection(model); RefreshProjection();
            // Opening a decomposition always selects the largest-area band, unlike automatic fits.
            Plot.SelectProjectionBand(model.Bands.Length == 0 ? -1 : Enumerable.Range(0, model.Bands.Length).MaxBy(k => model.Bands[k].AreaFraction), null);
            // The legacy notice is added after RefreshProjection has rewritten the note, so it
            // stays in front of the source summary.
            if (legacy) _projectionNote.Text = T("Proyección histórica recalculada sólo en memoria; archivo y mapa originales intactos. ", "Legacy projection recalculated in memory only; original file and map unchanged. ") + _projectionNote.Text;
        }
        catch (OperationCanceledException) { _projectionNote.Text = T("Apertura cancelada; se conserva el último ajuste completo.", "Opening cancelled; last complete fit retained."); }
        catch (Exception ex) { _projectionNote.Text = ex.Message; }
        finally { _busy = false; _cts?.Dispose(); _cts = null; SetBusy(false); }
    }

    // Builds the assistant snapshot for the selected projection band, with its evidence text, the window notes and the documentary sources.
    private SecondaryAdviceSnapshot ProjectionAdvice() => new(
        "dosy-band", Result?.Folder ?? "", _bandDetail.Text + " · " + _bandInspector.Header?.ToString(), _bandAdviceText + "\n" + _status.Text + "\n" + _molecularNote.Text + "\n" + _referenceNote.Text + "\n" + CurrentDosyGuidance.References(UiText.Language) + "\n" + (Result == null ? "" : TrainMfV22Presentation.Describe(Result, UiText.Language)), [.. _bandDocuments, .. DosyPolymerContext.Documents(UiText.Language), .. ImpurityGuidance.Documents(UiText.Language), .. ProjectionGuidance.Documents(UiText.Language), .. WindowGuidance.Documents(UiText.Language)], _busy) { NextStep = T("Seleccione otro máximo para revisar hipótesis y fuentes. Compare el residuo y el número de gaussianas en Opciones de proyección. Co-difusión no demuestra identidad ni cantidad de especies.", "Select another maximum to review hypotheses and sources. Compare residuals and Gaussian count in Projection options. Co-diffusion does not establish identity or species count.") };

    /// <summary>
    /// Each capture takes the next generation and records the current result, context fingerprint
    /// and recovery revision with the token.
    /// </summary>
    private MapPublication CaptureMapPublication(CancellationToken token)
        => new(++_mapPublicationGeneration, Result, _vm.ScientificContextFingerprint,
            _vm.CurrentRecoveryRevision, token);
    /// <summary>
    /// A publication is current only when all of these hold: not cancelled, window not closing,
    /// same generation, the same Result instance, and unchanged fingerprint and revision.
    /// </summary>
    private bool IsMapPublicationCurrent(MapPublication publication)
        => !publication.Token.IsCancellationRequested && !_closing
           && publication.Generation == _mapPublicationGeneration
           && ReferenceEquals(Result, publication.Source)
           && publication.OwnerFingerprint == _vm.ScientificContextFingerprint
           && publication.OwnerRevision == _vm.CurrentRecoveryRevision;
    private IProgress<string> MapPublicationProgress(MapPublication publication, Action<string> publish)
        => new Progress<string>(message => { if (IsMapPublicationCurrent(publication)) publish(message); });
    private void EnsureMapPublication(MapPublication publication)
    {
        // Cancellation is checked first, so an explicit cancel raises with the token before the
        // staleness test.
        publication.Token.ThrowIfCancellationRequested();
        if (!IsMapPublicationCurrent(publication)) throw new OperationCanceledException("The DOSY source or window generation changed; the completed worker result was not published.", publication.Token);
    }
    private void AddRampAverageAction(Panel actions)
    {
        // The ramp-average window is shown non-modally, and the handler returns a completed task
        // at once.
        AddButton(actions, _calculateRamps, T("Calcular rampas y promedio 2D…", "Calculate ramps and 2D average…"), () => { OpenRampAverage().Show(); return Task.CompletedTask; }, "CalculateDosyRampAverage", primary: true);
        _calculateRamps.ToolTip = T("Seleccione rampas de esta muestra. Cada una conserva su inversión y correcciones; después se promedia en coordenadas comunes y se modela el promedio. El mapa actual no cambia.", "Select this sample's ramps. Each retains its inversion and corrections; averaging in common coordinates and Gaussian modelling follow. The current map is not changed.");
    }
}
