/*
 * Manages the Gaussian field model laid over a DOSY map, along with export, advice,
 * reviewed-assignment refreshes and bilingual captions for this window. Fitting and loading share
 * the `_busy`/`_cts`/`SetBusy` working state and do their heavy work in `Task.Run`. Each keeps a
 * result only after `EnsureMapPublication` and a comparison against the captured axis and
 * `AxisMode` confirm that the map and coordinates are unchanged. `T` records every Spanish/English
 * pair it returns. On a language switch, `RefreshLanguage` walks the logical and visual trees and
 * passes each string through `TranslateCaption`, which looks those pairs up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PelbeTor.App.ViewModels;
using PelbeTor.Core;
using PelbeTor.DesktopUi;

namespace PelbeTor.App.Views;

#pragma warning disable CA1416

public sealed partial class DosyWindow : Window
{
    /// <summary>
    /// Schedules an automatic fit only when automatic mode is on, no field is retained, a valid map
    /// is shown and the window is idle and open.
    /// </summary>
    private void QueueAutomaticField()
    {
        if (_busy || _closing || _autoFieldScheduled || !AutomaticGaussianField || GaussianField is not null ||
            Result is null || !_viewValid)
            return;
        // The flag makes repeated calls before the dispatcher runs coalesce into one fit. It is
        // reset inside the callback before awaiting, so a later invalidation can queue again.
        // Background priority lets pending UI work run first.
        _autoFieldScheduled = true;
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            _autoFieldScheduled = false;
            if (!_closing)
                await EnsureAutomaticFieldAsync();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Enabling fits a new field immediately. Disabling keeps `GaussianField` but switches the plot
    /// and selector to the original data. Both paths then ask for the projection to be brought up
    /// to date.
    /// </summary>
    public async Task SetAutomaticGaussianAsync(bool enabled)
    {
        if (_busy || _closing)
            return;
        _autoField.IsChecked = enabled;
        if (enabled)
        {
            await FitGaussianFieldAsync();
        }
        else
        {
            _fieldView.SelectedIndex = 0;
            Plot.SetGaussianField(GaussianField, "original");
            RefreshProjection();
        }
        await EnsureProjectionAsync();
    }

    /// <summary>
    /// Drops the retained field and disables the view selector. The explanatory note is written
    /// only when a field actually existed, so clearing an already empty state leaves the current
    /// note untouched.
    /// </summary>
    private void ClearGaussianField()
    {
        bool changed = GaussianField is not null;
        GaussianField = null;
        _fieldView.SelectedIndex = 0;
        _fieldView.IsEnabled = false;
        Plot.SetGaussianField(null, "original");
        RefreshFieldReviewNotice();
        if (changed)
            _fieldNote.Text = AutomaticGaussianField
                ? T("Ha cambiado el mapa o la escala; se recalculará el campo gaussiano automáticamente.", "Map or axis changed; the Gaussian field will be recomputed automatically.")
                : T("Ha cambiado el mapa o la escala. Pulse Modelar campo gaussiano para ajustar este plano; el modelo anterior no se reutiliza.",
                    "Map or axis changed. Fit the Gaussian field for this plane; the previous model is not reused.");
    }

    /// <summary>
    /// Requires an idle window, a map with a valid axis and computed attenuations; otherwise it
    /// only writes a note. Percent inputs are converted to fractions, so a `fieldError` of 5
    /// becomes a `TargetRelativeError` of 0.05. A validation failure is reported through the
    /// generic catch.
    /// </summary>
    public async Task FitGaussianFieldAsync()
    {
        if (_busy) return;
        if (Result is not { } map || !_viewValid) { _fieldNote.Text = T("Calcule o abra primero un mapa con una escala válida.", "First calculate or open a map with a valid axis."); return; }
        if (map.Attenuation is null) { _fieldNote.Text = T("Primero pulse Reprocesar con detector. Un campo gaussiano no valida atenuaciones insuficientes.", "First reprocess with screening. A Gaussian field cannot validate undersampled attenuations."); return; }
        bool fitted = false;
        try
        {
            var options = new DosyFieldOptions
            {
                Protocol = "dictionary-v3-separable",
                MaximumComponents = Integer("fieldComponents"),
                MaximumPpmPoints = Integer("fieldPoints"),
                TargetRelativeError = Number("fieldError") / 100d,
                MinimumPeakFraction = Number("fieldPeak") / 100d,
                MaximumSigmaPpm = Number("fieldSigmaPpm"),
                MaximumSigmaLog10 = Number("fieldSigmaLog")
            };
            // Validate on the UI thread before showing a working state or allocating compute data.
            options.Validate();
            // The axis is copied so that the comparison after the fit can detect any scale change
            // made while the fit ran.
            var axis = Plot.AxisValues.ToArray();
            var mode = AxisMode;
            _busy = true;
            _cts = new CancellationTokenSource();
            SetBusy(true);
            // Captured before the background fit starts, so publication can later be checked
            // against the map state that existed when the fit began.
            var publication = CaptureMapPublication(_cts.Token);
            using var activity = PelbeTor.App.Controls.WindowActivity.Begin(
                this, "Ajustando campo gaussiano", "Fitting Gaussian field", _cts.Cancel, false, () => _fieldNote.Text);
            // Progress text goes to the field note through the publication-aware wrapper.
            var progress = MapPublicationProgress(
                publication, s => _fieldNote.Text = s);
            // The fitter runs off the UI thread using only the snapshot values, the options and
            // the cancellation token.
            var field = await Task.Run(() => DosyFieldFitter.Fit(
                map, axis, mode, options, progress, _cts.Token));
            // Publication first verifies that this exact window/result/mode/axis capability is
            // still current. Old results may be discarded silently without mutating new state.
            EnsureMapPublication(publication);
            // Scale changes can also occur without replacing Result. Validate the coordinates
            // captured for this fit before replacing the retained field or triggering any refresh.
            if (mode != AxisMode || !axis.SequenceEqual(Plot.AxisValues)) throw new OperationCanceledException("Gaussian-field coordinates changed before publication.", publication.Token);
            // The fitted model is checked before it replaces the retained field. A failure here
            // leaves the previous field in place and reaches the generic catch.
            field.Validate();
            GaussianField = field;
            // The selector index is set before `Plot.SetGaussianField` and `RefreshProjection`,
            // matching the "model" representation passed to the plot.
            _fieldView.SelectedIndex = 1; // show the completed model, including when an existing field is refitted
            Plot.SetGaussianField(field, "model");
            RefreshProjection();
            _fieldNote.Text = field.Summary(UiText.Language) + $" {field.ElapsedSeconds:F1} s.\n" + Plot.ActiveDisplay.Summary(UiText.Language);
            // The flag defers `EnsureProjectionAsync` until after `finally` has cleared the busy
            // state.
            fitted = true;
        }
        catch (OperationCanceledException) { _fieldNote.Text = T("Ajuste cancelado; se conserva el último modelo completo.", "Fit cancelled; last complete model retained."); }
        catch (Exception e) { _fieldNote.Text = T("No se ha ajustado el campo: ", "Field not fitted: ") + e.Message; }
        finally
        {
            _busy = false;
            _cts?.Dispose();
            _cts = null;
            SetBusy(false);
        }
        if (fitted)
            await EnsureProjectionAsync();
    }

    /// <summary>
    /// Follows the same publish-after-check sequence as fitting, but reads a saved field from
    /// `path`. Here the busy state and token are set before the `try`, and any non-cancellation
    /// error shows only its message.
    /// </summary>
    public async Task LoadGaussianFieldAsync(string path)
    {
        if (_busy || Result is not { } map) return;
        if (map.Attenuation is null) { _fieldNote.Text = T("Reprocese primero el mapa con el detector de atenuaciones.", "Reprocess with attenuation screening first."); return; }
        _busy = true; _cts = new CancellationTokenSource();
        SetBusy(true);
        bool loaded = false;
        try
        {
            var publication = CaptureMapPublication(_cts.Token);
            using var activity = PelbeTor.App.Controls.WindowActivity.Begin(
                this, "Abriendo campo gaussiano", "Opening Gaussian field", _cts.Cancel);
            var axis = Plot.AxisValues.ToArray();
            var mode = AxisMode;
            // The async lambda is unwrapped by `Task.Run`, so the await yields the loaded field
            // rather than a nested task.
            var field = await Task.Run(() => DosyService.LoadGaussianFieldAsync(path, _cts.Token));
            EnsureMapPublication(publication);
            // A load that finishes after the axis or mode changed is treated like a cancellation,
            // and the last complete model stays in place.
            if (mode != AxisMode || !axis.SequenceEqual(Plot.AxisValues)) throw new OperationCanceledException("Gaussian-field coordinates changed before publication.", publication.Token);
            GaussianField = field;
            _fieldView.SelectedIndex = 1;
            Plot.SetGaussianField(field, "model");
            RefreshProjection();
            _fieldNote.Text = field.Summary(UiText.Language) + "\n" + Plot.ActiveDisplay.Summary(UiText.Language);
            loaded = true;
        }
        catch (OperationCanceledException) { _fieldNote.Text = T("Apertura cancelada; se conserva el último modelo completo.", "Opening cancelled; last complete model retained."); }
        catch (Exception e) { _fieldNote.Text = e.Message; }
        finally { _busy = false; _cts?.Dispose(); _cts = null; SetBusy(false); }
        // As with fitting, the projection is refreshed only on success and after the working state
        // is cleared.
        if (loaded)
            await EnsureProjectionAsync();
    }

    /// <summary>
    /// Does all its work synchronously inside the save dialog's callback and always returns a
    /// completed task. The suggested file name depends on whether `Plot.Mode` is "DOSY".
    /// </summary>
    private Task ExportPlotPngAsync()
    {
        if (Result is null || _busy || !_viewValid) return Task.CompletedTask;
        PngExportDialog.SavePlot(this, Plot, Plot.Mode == "DOSY"
            ? "ResinDrareDex_DOSY.png" : "ResinDrareDex_MwOSY.png",
            (p, options) =>
            {
                Plot.ExportPng(p, options, true);
                _status.Text = T("PNG guardado sin modificar resultados: ", "PNG saved without changing results: ") + p;
            });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes everything into a new folder under the map's "exports" directory. The folder name is
    /// a UTC timestamp in `yyyyMMdd_HHmmss` form plus the first six hex characters of a new GUID,
    /// so two exports in the same second still differ. The method has no catch, so errors reach the
    /// caller, and `finally` restores the idle state.
    /// </summary>
    private async Task ExportAsync()
    {
        if (Result is not { } map || _busy || !_viewValid) return;
        _busy = true;
        SetBusy(true);
        try
        {
            using var activity = PelbeTor.App.Controls.WindowActivity.Begin(
                this, "Exportando figura y datos", "Exporting figure and data");
            string folder = Path.Combine(map.Folder, "exports",
                DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..6]);
            Directory.CreateDirectory(folder);
            Plot.ExportPng(Path.Combine(folder, "DOSY_MwOSY.png"));
            // UI values are read here on the UI thread so that the background CSV and projection
            // exports receive plain copies.
            var mode = AxisMode; var concentration = UseConcentration; var molecular = ReadMolecularView(); var corrected = _corrected.IsChecked == true; var threshold = _threshold.Value;
            await Task.Run(() => DosyService.ExportCsvAsync(map, Path.Combine(folder, "DOSY_MwOSY.csv"), mode, concentration, corrected, default, threshold, molecular));
            await Task.Run(() => DosyReferenceReview.ExportAsync(map, folder));
            // The projection and its selected band and peak are captured before the Gaussian view
            // loop, so the `finally` block below can restore them.
            var savedProjection = ProjectionModel;
            int savedBand = Plot.SelectedProjectionBand;
            var savedPeak = Plot.SelectedCrossPeak;
            if (savedProjection is not null)
            {
                await Task.Run(() => savedProjection.ExportAsync(map, folder, molecular, savedBand, savedPeak, GaussianField, corrected));
            }
            if (GaussianField is { } field)
            {
                string previous = Plot.Representation;
                try
                {
                    // Renders each representation in turn and writes one PNG per view.
                    foreach (string view in new[] { "original", "model", "residual" })
                    {
                        Plot.SetGaussianField(field, view);
                        // Awaiting an empty dispatcher action at Render priority lets the plot
                        // redraw with the new representation before `ExportPng` captures it.
                        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                        Plot.ExportPng(Path.Combine(folder, "gaussian_" + view + ".png"));
                    }
                }
                finally
                {
                    // Restores the representation the user had, even if a view export throws.
                    Plot.SetGaussianField(field, previous);
                    if (savedProjection is not null)
                    {
                        Plot.SetProjection(savedProjection);
                        RefreshProjection();
                        Plot.SelectProjectionBand(savedBand, savedPeak);
                    }
                }
                await Task.Run(() => field.ExportAsync(map, folder, molecular, concentration, corrected));
            }
            _status.Text = T("Exportado: ", "Exported: ") + folder;
            // Opens the export folder through the shell once every file has been written.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
        }
        finally { _busy = false; SetBusy(false); }
    }

    /// <summary>
    /// With no projection band selected, builds a map-level snapshot from all the window notes and
    /// solver details. The next step depends on whether a map exists. Otherwise it defers to
    /// `ProjectionAdvice`.
    /// </summary>
    public PelbeTor.Core.SecondaryAdviceSnapshot Advice()
    {
        var guides = DosyGuidance.Documents(UiText.Language).Concat(WindowGuidance.Documents(UiText.Language)).ToArray();
        if (Plot.SelectedProjectionBand < 0)
            return new SecondaryAdviceSnapshot("dosy-mwosy", Result?.Folder ?? _identity.Text,
                _status.Text, _details.Text + "\n" + _molecularNote.Text + "\n" + _methodNote.Text + "\n" + _fieldNote.Text + "\n"
                + _attenuationNote.Text + "\n" + _referenceNote.Text + "\n" + CurrentDosyGuidance.References(UiText.Language) + "\n" + Result?.SolverDetails,
                guides, _busy, false)
            { NextStep = Result is null
                ? T("Revise rango ppm, disolvente y parámetros; calcule el mapa.", "Review ppm range, solvent and parameters; calculate the map.")
                : T("Abra Revisar atenuaciones para comprobar las zonas omitidas y discretas. Revise parada y residuos antes de interpretar anchuras. Ajustar a señales encuadra ambos ejes; Rango completo muestra también las zonas vacías.",
                    "Open Review attenuations to inspect omitted and discrete regions. Check stopping and residuals before interpreting widths. Fit to signals frames both axes; Full range also shows empty areas.")
            };
        return ProjectionAdvice();
    }

    /// <summary>
    /// Both subscriptions are removed on `Closed`, so neither the view model nor `UiText` keeps
    /// raising events into a closed window.
    /// </summary>
    private void InitializeReviewedAssignments()
    {
        _vm.PropertyChanged += ReviewedAssignmentsChanged;
        // A language change may alter the review-row summary but must not rerender its saved
        // canvas geometry. Keep that presentation hook independent of peak rebuilding.
        UiText.LanguageChanged += ReviewedAssignmentLanguageChanged;
        Closed += delegate
        {
            _vm.PropertyChanged -= ReviewedAssignmentsChanged;
            UiText.LanguageChanged -= ReviewedAssignmentLanguageChanged;
        };
    }

    private void ReviewedAssignmentLanguageChanged(object? sender, EventArgs e) => RefreshLanguage();
    /// <summary>
    /// Review or unsaved-state changes rebuild the reviewed assignments. Applications only refresh
    /// the map details, and only while a map is shown.
    /// </summary>
    private void ReviewedAssignmentsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "ScientificReviews" or "HasUnsavedChanges")
            RefreshReviewedAssignments();
        // Applying the same fingerprinted reviews changes visible identities but leaves the
        // row collection intact, so refresh the verified spectrum banner as a separate feature.
        if (e.PropertyName == "ScientificReviewApplications" && Result is { } current)
            RefreshMapDetails(current);
    }
    /// <summary>
    /// Handlers may fire off the UI thread, so the call re-posts itself to the dispatcher before
    /// touching plot state.
    /// </summary>
    private void RefreshReviewedAssignments()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(RefreshReviewedAssignments); return; }
        if (_closing) return;
        // Redraw links, labels and preview geometry from the same reviewed context used here.
        Plot.SetReviewedAssignments(_vm.ScientificReviews, _vm.ScientificContextFingerprint);
        // Reselecting the current band and peak redraws the projection selection with the newly
        // reviewed assignments.
        if (ProjectionModel is not null)
            ProjectionSelection(Plot.SelectedProjectionBand, Plot.SelectedCrossPeak);
    }

    /// <summary>
    /// Throws if any operation is running or no map exists. `generation` is read here, so the save
    /// and edit callbacks always carry the map identity from when the window opened, along with the
    /// same context and constant hash and solvent values.
    /// </summary>
    public FamilyMapCalibrationWindow OpenFamilyMapCalibration()
    {
        if (_busy || _vm.IsBusy)
            throw new InvalidOperationException("Wait for the current operation.");
        var map = Result ?? throw new InvalidOperationException(T(
            "Calcule o abra un mapa DOSY primero.", "Calculate or open a DOSY map first."));
        // Capture the map identity on the UI thread.
        long generation = _mapPublicationGeneration;
        const string? sourceHash = null;
        var context = DosyAssignmentEvidence.Context(map);
        const string verifiedSolvent = "";
        var revisions = _vm.FamilyMapRevisionCandidates;
        return new FamilyMapCalibrationWindow(this, "ResinDrareDex", map, false, revisions,
            token => _vm.SaveVerifiedFamilyMapCalibrationAsync(
                map, generation, sourceHash, context, verifiedSolvent, token),
            (revision, token) => _vm.EditVerifiedFamilyMapCalibrationAsync(
                map, generation, sourceHash, context, verifiedSolvent, revision, token));
    }

    /// <summary>
    /// Stores the pair under both its Spanish and its English text, so `TranslateCaption` can find
    /// it whichever language a caption is currently in. A repeated key keeps the last pair. Returns
    /// the Spanish text only when `UiText.Language` is "es".
    /// </summary>
    private string T(string es, string en)
    {
        _displayTranslations[es] = (es, en);
        _displayTranslations[en] = (es, en);
        return UiText.Language == "es" ? es : en;
    }

    /// <summary>
    /// Tries an exact match for the whole caption first. Otherwise it translates each segment with
    /// three fallbacks: a recorded label ending in ": ", a recorded prefix followed by a number,
    /// then `UiText.TranslateDisplay`. The untranslated tail of a segment is kept verbatim.
    /// </summary>
    private string TranslateCaption(string value)
    {
        if (_displayTranslations.TryGetValue(value, out var exact)) return L(exact);
        // The capturing group keeps the line breaks and " · " separators in the result at odd
        // indexes, so the loop below steps by two over text pieces and `string.Concat` rebuilds
        // the original layout.
        string[] pieces = Regex.Split(value, "(\\r?\\n| · )");
        for (int i = 0; i < pieces.Length; i += 2)
        {
            if (_displayTranslations.TryGetValue(pieces[i], out var exactPiece)) { pieces[i] = L(exactPiece); continue; }
            // When several recorded labels prefix the piece, the longest one wins, so a more
            // specific label is not cut short by a shorter one.
            var label = _displayTranslations.Where(p => p.Key.EndsWith(": ", StringComparison.Ordinal) &&
                pieces[i].StartsWith(p.Key, StringComparison.Ordinal)).OrderByDescending(p => p.Key.Length).FirstOrDefault();
            if (label.Key is not null)
            {
                // Preserve every original count/expression after a language change.
                pieces[i] = L(label.Value) + pieces[i][label.Key.Length..];
                continue;
            }
            // Matches a key followed by spaces, '=' or ':' and then an optionally signed digit.
            // For example, "fT = 0.98" matches the key "fT" because the remainder " = 0.98" passes
            // the pattern, and " = 0.98" is kept unchanged.
            var measured = _displayTranslations.Where(p =>
                pieces[i].StartsWith(p.Key, StringComparison.Ordinal) &&
                Regex.IsMatch(pieces[i][p.Key.Length..], @"\A(?:[ =:]+)[+−-]?[0-9]", RegexOptions.CultureInvariant))
                .OrderByDescending(p => p.Key.Length).FirstOrDefault();
            pieces[i] = measured.Key is null
                ? UiText.TranslateDisplay(pieces[i])
                : L(measured.Value) + pieces[i][measured.Key.Length..];
        }
        return string.Concat(pieces);
    }

    /// <summary>
    /// Re-posts itself to the UI thread when needed, and ignores calls while the window is closing
    /// or a walk is already running. Once the walk finishes, each feature regenerates its own
    /// computed text.
    /// </summary>
    private void RefreshLanguage()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(RefreshLanguage); return; }
        if (_closing || _refreshingLanguage) return;

        _refreshingLanguage = true;
        try
        {
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(UiText.Culture.Name);
            // Reference equality stops a node reachable through both the logical and the visual
            // tree from being translated twice.
            var seen = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
            void Visit(DependencyObject node)
            {
                if (!seen.Add(node)) return;
                void TranslateProperty(DependencyObject node, DependencyProperty property)
                {
                    if (node.GetValue(property) is not string value) return;
                    string translated = TranslateCaption(value);
                    // `SetCurrentValue` changes the displayed value without replacing any binding
                    // or style source on the property.
                    if (value != translated) node.SetCurrentValue(property, translated);
                }
                // A `TextBlock` with several inlines is skipped as a whole, and its `Run` children
                // are translated one by one so their formatting survives.
                if (node is TextBlock text && text.Inlines.Count <= 1)
                    TranslateProperty(node, TextBlock.TextProperty);
                if (node is Run)
                    TranslateProperty(node, Run.TextProperty);
                if (node is ContentControl and not UserControl)
                    TranslateProperty(node, ContentControl.ContentProperty);
                if (node is HeaderedContentControl)
                    TranslateProperty(node, HeaderedContentControl.HeaderProperty);
                if (node is FrameworkElement)
                    TranslateProperty(node, FrameworkElement.ToolTipProperty);
                // Only combo boxes with inline items are rewritten, since bound items are not
                // stored in `Items`. The selected index is restored after replacing item strings.
                if (node is ComboBox combo && combo.ItemsSource is null)
                {
                    int selected = combo.SelectedIndex;
                    for (int i = 0; i < combo.Items.Count; i++)
                        if (combo.Items[i] is string caption)
                        {
                            string translated = TranslateCaption(caption);
                            if (caption != translated) combo.Items[i] = translated;
                        }
                    combo.SelectedIndex = selected;
                }
                // Children are copied to an array before recursing, so translation cannot disturb
                // the enumeration.
                foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>().ToArray()) Visit(child);
                if (node is Visual or System.Windows.Media.Media3D.Visual3D)
                    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                        Visit(VisualTreeHelper.GetChild(node, i));
            }
            // Dynamic labels live partly in DataContext and presenter templates rather than
            // as x:Name children. Walk the fully materialized WPF tree so every client capability,
            // status and recommendation label follows the language switch.
            Visit(this);
            // The method note keeps translatable text in `Tag`, which the tree walk does not
            // visit.
            if (_methodNote.Tag is string data) _methodNote.Tag = TranslateCaption(data);
            _visualThreshold.RefreshLanguage();
        }
        finally { _refreshingLanguage = false; }
        // Texts computed from the retained map are rebuilt rather than translated, so their
        // numbers stay current.
        if (Result is { } retainedMap)
        {
            RefreshCalibrationDescription(retainedMap, Plot.Corrected);
            RefreshMapDetails(retainedMap);
            if (retainedMap.Options.IsSignedV22Mf)
                _comparisonNote.Text = TrainMfV22Presentation.Describe(retainedMap, UiText.Language);
        }
        RefreshAlgorithmLanguage();
        _mfV22Editor.RefreshLanguage();
        RefreshMwosyReportPreparationLanguage();
        UpdateEngineNote();
        RefreshTuningStatus();
        RefreshReferenceControls();
        RefreshProjection();
        RefreshReviewedAssignments();
        if (Result is { } currentMap)
            DisplaySavedSupport(currentMap);
        RenderDosySupportPreview();
        Plot.InvalidateVisual();
        _projectionResidual.InvalidateVisual();
    }

    /// <summary>
    /// Line one states whether the calibration factors apply to this view. Line two prints the
    /// factors and their product; for example, fRef 1.02 and fT 0.98 give fTotal 0.9996. The last
    /// part is the internal-reference note when calibrated, and a reminder that factors are not
    /// applied when not.
    /// </summary>
    private void RefreshCalibrationDescription(DosyMapResult map, bool calibrated)
        => _calibrationNote.Text = (calibrated
               ? T("D calibrado = D medido × fRef × fT (una sola vez).",
                   "Calibrated D = measured D × fRef × fT (once).")
               : T("Vista D medido: factores NO aplicados en esta vista.",
                   "Measured D view: factors NOT applied in this view.")) +
           $"\nfRef = {map.ReferenceFactor:G8}; fT = {map.TemperatureFactor:G8}; fTotal = {map.ReferenceFactor * map.TemperatureFactor:G8}; {T("T salida", "Output T")} = {map.OutputTemperatureK:G6} K.\n" +
           (calibrated
              ? PelbeTor.Core.InternalReferenceStatus.Note(
                  PelbeTor.Core.InternalReferenceStatus.Applied(
                      map.Calibration, map.Project.Sample), UiText.Language)
              : T("Vista D medido: los factores guardados no se aplican a esta vista.",
                  "Measured D view: saved factors are not applied to this view."));
}
