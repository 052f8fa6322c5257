/*
 * Fills the DOSY window's controls from a map's requested options, runs or loads a map, and
 * re-plots it under the chosen axis mode: plain DOSY or a MwOSY molecular calibration.
 * CalculateAsync and LoadMapAsync both return at once while _busy is set, toggle the controls
 * through SetBusy, and pass their result to ShowMap. ShowMap copies the map's project settings
 * into the molecular view, assigns Result, replots and shows the saved-support receipt. Both then
 * call EnsureAutomaticFieldAsync, but only on success. Replot reads the view settings back from
 * the controls, hands them to Plot.SetMap and builds the status and note texts. The
 * _restoringOptions and _restoringMolecular flags are raised while controls are filled in code,
 * and Replot returns early while _restoringMolecular or _refreshingLanguage is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeTor.App;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;

namespace PelbeTor.App.Views;

public sealed partial class DosyWindow : Window
{
    #region Review helpers

    /// <summary>
    /// When automatic support was used and a receipt is given, the D range and bin count are taken
    /// from the receipt's requested values, not from o. They are written into the result of
    /// AnalysisRunner.Clone(o), and every later control is filled from that object.
    /// </summary>
    private void RestoreRequestedOptions(DosyOptions o, AdaptiveDiffusionSupportReview? supportReceipt)
    {
        // The flag stays raised for the whole fill. The finally block lowers it even if a step
        // throws, and then runs RefreshDosySupport once.
        _restoringOptions = true;
        try
        {
            if (o.AutomaticSupport != null && supportReceipt != null)
            {
                o = AnalysisRunner.Clone(o);
                o.MinimumD = supportReceipt.RequestedMinimumD;
                o.MaximumD = supportReceipt.RequestedMaximumD;
                o.Bins = supportReceipt.RequestedBins;
            }
            // The saved recipe is null whenever o carries no automatic support, and the checkbox
            // on the next line follows the same test.
            _savedAutoRecipe = o.AutomaticSupport == null ? null : AnalysisRunner.Clone(o.AutomaticSupport);
            _autoDosySupport.IsChecked = o.AutomaticSupport != null;
            ClearDosySupportPreview();
            // Only the primordial attenuation policy is represented here. Carry-forward,
            // solver source and convergence provenance belong to the immutable receipt.
            RestoreAttenuationOptions(o.Attenuation ?? new DosyAttenuationOptions());
            _separateReferences.IsChecked = o.SeparateReferenceRegions;
            // Only the exact string "native" selects index 0; any other engine value, including
            // null, selects index 1.
            _engine.SelectedIndex = o.Engine == "native" ? 0 : 1;
            _trainSpacing.SelectedItem = o.TrainGridSpacing;
            _apiGridDraft = o.ApiGridSettings == null ? null : AnalysisRunner.Clone(o.ApiGridSettings);
            SelectMapAlgorithm(DiffusionAlgorithmCatalogue.SelectionId(o));
            _quality.SelectedIndex = 3; // Native pixel count; the selected W column is the preview.
            RestoreMfV22(o);
            _mfAutoRank.IsChecked = o.MfAutoRank;
            _mfAutoPenalty.IsChecked = o.MfAutoPenalty;
            UpdateAlgorithm();
            _fields["mfDiscrepancy"].Text = o.MfDiscrepancyFactor.ToString("R", CultureInfo.InvariantCulture);
            // Every value is written with the "R" format in the invariant culture, so it parses
            // back to the same double. Integer options widen to double, so 256 bins becomes "256".
            foreach (var pair in new Dictionary<string, double>
            {
                ["ppmMin"] = o.MinimumPpm, ["ppmMax"] = o.MaximumPpm, ["dMin"] = o.MinimumD, ["dMax"] = o.MaximumD,
                ["bins"] = o.Bins, ["rank"] = o.Rank, ["starts"] = o.Starts, ["lambdaS"] = o.LambdaS, ["lambdaA"] = o.LambdaA, ["termFac"] = o.TermFac,
                ["iterations"] = o.MaxIterations, ["binPpm"] = o.SpectralBinPoints, ["sigma"] = o.NoiseRelative,
                ["screenAlpha"] = o.SupportAlpha, ["supportEvals"] = o.SupportMaxEvaluations, ["siltLowRank"] = o.SiltLambdaLowRank,
                ["siltSparse"] = o.SiltLambdaSparse, ["siltMu"] = o.SiltMu, ["siltTolerance"] = o.SiltTolerance, ["siltTrials"] = o.SiltLambdaTrials
            })
                _fields[pair.Key].Text = pair.Value.ToString("R", CultureInfo.InvariantCulture);
            // Exclusions become "min:max" pairs joined by ";". Ranges 4.7–4.9 and 3.3–3.35 give
            // "4.7:4.9;3.3:3.35", and an empty list gives an empty field.
            _fields["excluded"].Text = string.Join(";", o.Exclusions.Select(e => e.MinimumPpm.ToString("R", CultureInfo.InvariantCulture) + ":" + e.MaximumPpm.ToString("R", CultureInfo.InvariantCulture)));
            // A blank executable path leaves the field's current text untouched instead of
            // clearing it.
            if (!string.IsNullOrWhiteSpace(o.PythonExecutable)) _fields["python"].Text = o.PythonExecutable;
            _fast.IsChecked = o.FastNnls; _lcurve.IsChecked = o.SiltAutoLambda;
            // The noise confirmation is always cleared, so a restored recipe starts unconfirmed.
            _supportPreflight.IsChecked = o.SupportPolicy != null; _noiseConfirmed.IsChecked = false;
            _advanced.IsExpanded = false; RefreshTuningStatus();
        }
        finally { _restoringOptions = false; RefreshDosySupport(); }
    }
    /// <summary>
    /// Options are read and validated, the snapshot taken and the core located before _busy is set.
    /// A failure there goes to the general catch, and the finally still resets state with a null
    /// _cts. On cancel or error ShowMap is never called, so Result keeps the previous map.
    /// </summary>
    public async Task CalculateAsync()
    {
        if (_busy) return;
        var calculated = false;
        try
        {
            var options = ReadOptions(); options.Validate();
            // Source index 1 is passed as the snapshot's boolean choice; any other index passes
            // false.
            var project = _vm.CreateDosySnapshot(_source.SelectedIndex == 1);
            var core = DosyService.LocateCore(_vm.Settings.ProjectRoot);
            _busy = true; _cts = new CancellationTokenSource(); SetBusy(true); _status.Text = T("Preparando el espectro completo…", "Preparing the full spectrum…");
            // The activity's cancel callback cancels _cts, which reaches both the publication
            // capture and the service run.
            using var lifetime = PelbeTor.App.Controls.WindowActivity.Begin(this, "Calculando DOSY/MwOSY", "Calculating DOSY/MwOSY", () => _cts.Cancel(), false, () => _status.Text);
            // The publication is captured with the same token before the run and checked by
            // EnsureMapPublication after it, before ShowMap displays the map. ShowMap then
            // increments _mapPublicationGeneration.
            var publication = CaptureMapPublication(_cts.Token);
            var map = await new DosyService().RunAsync(project, options, core,
                MapPublicationProgress(publication, s => _status.Text = s), _cts.Token);
            EnsureMapPublication(publication);
            ShowMap(map);
            calculated = true;
        }
        catch (OperationCanceledException) { _status.Text = T("Cancelado. No se han cambiado los resultados originales.", "Cancelled. Original results were not changed."); }
        catch (Exception e) { _status.Text = T("No se ha calculado un mapa nuevo: ", "No new map calculated: ") + e.Message; }
        finally { _busy = false; _cts?.Dispose(); _cts = null; SetBusy(false); }
        // This runs outside the try, after busy state is cleared, so its exceptions propagate to
        // the caller instead of landing in the status text.
        if (calculated) await EnsureAutomaticFieldAsync();
    }
    /// <summary>
    /// Besides !b, several controls need more. Export needs a Result and a valid view. Adding to
    /// the report is also refused in "DOSY" plot mode. Field fitting needs at least one attenuation
    /// column with route "continuous". Replot calls this with the current _busy just to refresh
    /// enablement.
    /// </summary>
    private void SetBusy(bool b)
    {
        _engine.IsEnabled = _calculate.IsEnabled = _source.IsEnabled = _settings.IsEnabled = _open.IsEnabled = _advanced.IsEnabled = _algorithm.IsEnabled = _quality.IsEnabled = _mode.IsEnabled = !b;
        _fieldAdvanced.IsEnabled = _concentrationParameters.IsEnabled = !b;
        _visualThreshold.IsEnabled = !b;
        RefreshDosySupport();
        RefreshMwosyReportPreparationControls();
        _calculateRamps.IsEnabled = !b && !_vm.IsBusy;
        _export.IsEnabled = _exportPng.IsEnabled = !b && Result != null && _viewValid;
        _addToReport.IsEnabled = !b && Result != null && _viewValid && Plot.Mode != "DOSY";
        _fitField.IsEnabled = _openField.IsEnabled = !b && Result?.Attenuation?.Columns.Any(c => c.Route == "continuous") == true && _viewValid;
        _fieldView.IsEnabled = !b && GaussianField != null;
        _reviewAttenuations.IsEnabled = _reprocessAttenuations.IsEnabled = !b && Result != null;
        _attenuationSettings.IsEnabled = !b;
        _recalculateMethod.IsEnabled = !b && Result != null;
        RefreshReferenceControls();
        // Concentration choice applies only to MwOSY modes (index other than 0), and the corrected
        // toggle only to DOSY (index 0), mirroring Replot.
        _concentration.IsEnabled = !b && _mode.SelectedIndex != 0;
        _corrected.IsEnabled = !b && _mode.SelectedIndex == 0;
        SetProjectionBusy(b);
    }
    public async Task LoadMapAsync(string path)
    {
        // Loading has no cancellation token. Errors only set the status message, and Result keeps
        // the previous map.
        if (_busy) return; _busy = true; SetBusy(true);
        var loaded = false;
        try
        {
            using var lifetime = PelbeTor.App.Controls.WindowActivity.Begin(this, "Abriendo mapa", "Opening map");
            // The file load runs on the thread pool; Task.Run unwraps the inner task, so the
            // awaited value is the map itself.
            ShowMap(await Task.Run(() => DosyService.LoadAsync(path)));
            loaded = true;
        }
        catch (Exception e) { _status.Text = e.Message; }
        finally { _busy = false; SetBusy(false); }
        if (loaded) await EnsureAutomaticFieldAsync();
    }
    /// <summary>
    /// Order matters. RestoreMolecularView sets the mode controls under _restoringMolecular, so no
    /// Replot fires for the old Result. Result is then assigned and Replot runs once with the new
    /// settings, setting the _viewValid that the export enablement here reads.
    /// </summary>
    public void ShowMap(DosyMapResult map)
    {
        _mapPublicationGeneration++;
        RestoreMolecularView(map); Result = map; _previewQuality = null; UpdateAttenuationNote(); Replot(); RefreshReviewedAssignments(); _export.IsEnabled = _exportPng.IsEnabled = !_busy && _viewValid; RefreshMapDetails(map);
        DisplaySavedSupport(map);
    }
    private void DisplaySavedSupport(DosyMapResult map)
    {
        _dosySavedSupport.Visibility = Visibility.Visible; _adoptShownRecipe.Visibility = Visibility.Visible;
        // Only the first 12 characters of the hash are shown; a 64-character hex digest shows 12,
        // and a shorter string shows whole. An empty hash drops the fingerprint segment below.
        var fingerprint = map.InputManifestSha256.Length > 12 ? map.InputManifestSha256[..12] : map.InputManifestSha256;
        _dosySavedSupport.Text = T("MAPA MOSTRADO · resultado calculado", "DISPLAYED MAP · calculated result") + "\n"
            + $"{map.Project.Name} · {map.Project.SampleName} · exp. {map.Project.Sample.ExperimentExpression} · pdata/{map.Project.Sample.ProcessNumber}\n"
            + (string.IsNullOrWhiteSpace(map.Folder) ? T("Resultado en memoria", "In-memory result") : T("Archivo: ", "Archive: ") + Path.GetFileName(map.Folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)))
            + (fingerprint.Length == 0 ? "" : " · " + T("huella de entrada: ", "input fingerprint: ") + fingerprint) + "\n"
            + (map.AutomaticSupportReview?.DescribeGridStages(UiText.Language)
                ?? T("Intervalo D guardado: ", "Saved D range: ") + $"{map.Options.MinimumD:G5} … {map.Options.MaximumD:G5} ×10⁻⁹ m²/s · {map.Options.Bins} bins.") + "\n"
            + T("Este recibo pertenece al mapa mostrado, no a la receta del próximo cálculo.", "This receipt belongs to the displayed map, not to the next-calculation recipe.");
        // The tooltip holds the full data root, folder and unshortened hash that the text
        // abbreviates.
        _dosySavedSupport.ToolTip = map.Project.Sample.DataRoot + "\n" + map.Folder + "\n" + map.InputManifestSha256;
    }

    private void RefreshMapDetails(DosyMapResult map) => _details.Text = $"{map.Notice}\n{map.Project.Sample.DataRoot} · {map.Project.Sample.ExperimentExpression}\nfRef={map.ReferenceFactor:G6}; fT={map.TemperatureFactor:G6}; T={map.OutputTemperatureK:G6} K\n{map.Folder}\nSHA-256 inputs: {map.InputManifestSha256}\n{TrainMfV22Presentation.Describe(map, UiText.Language)}\n{T("Amplitud por bin, no densidad de probabilidad de masa. La proyección integra intensidad × Δppm. Los contornos y el umbral son sólo visuales. Los bins fuera del dominio molecular se omiten; no se extrapolan. Revise rango D, rango r, penalización, residuos y convección antes de interpretar bandas como especies.", "Amplitude per bin, not mass probability density. Projection integrates intensity × Δppm. Contours and threshold are visual only. Bins outside the molecular domain are omitted, not extrapolated. Review D range, rank, penalties, residuals and convection before interpreting bands as species.")}{MapScientificApplicationSummary(map)}";

    /// <summary>
    /// Index 6, the archived recipe, has no fixed keyword and takes whatever calibration the view
    /// settings resolve to. Index 0 and any unexpected index mean "DOSY".
    /// </summary>
    private string AxisMode => _mode.SelectedIndex switch
    {
        1 => "ps",
        2 => "ppg",
        3 => "standard",
        4 => "infiniteDilution",
        5 => "empirical",
        6 => MolecularCalibration.Resolve(_viewSettings),
        _ => "DOSY"
    };
    /// <summary>
    /// For DOSY (0) and the archived recipe (6), the saved ApplyConcentrationCorrection decides.
    /// Every other mode applies concentration only when it is "empirical", so mode 1 ("ps") gives
    /// false.
    /// </summary>
    private bool UseConcentration => _mode.SelectedIndex == 0 || _mode.SelectedIndex == 6 ? _viewSettings.ApplyConcentrationCorrection : AxisMode == "empirical";
    /// <summary>
    /// The archived entry is visible only when the settings would migrate concentration. The
    /// standard and infinite-dilution entries are visible only when the calibration resolves to
    /// them.
    /// </summary>
    private void RestoreMolecularView(DosyMapResult map)
    {
        ClearGaussianField();
        _restoringMolecular = true;
        try
        {
            _viewSettings = AnalysisRunner.Clone(map.Project.Settings);
            var legacy = ScientificConfigurationGuard.WouldMigrateConcentration(_viewSettings);
            var archived = (ComboBoxItem)_mode.Items[6];
            archived.Visibility = legacy ? Visibility.Visible : Visibility.Collapsed;
            archived.Content = T("MwOSY · receta histórica conservada", "MwOSY · retained archived recipe") + " · " +
                MolecularCalibration.Resolve(_viewSettings) + " · " +
                (_viewSettings.ApplyConcentrationCorrection ? T("concentración activada", "concentration ON") : T("concentración desactivada", "concentration OFF"));
            ((ComboBoxItem)_mode.Items[3]).Visibility = MolecularCalibration.Resolve(_viewSettings) == "standard"
                ? Visibility.Visible : Visibility.Collapsed;
            ((ComboBoxItem)_mode.Items[4]).Visibility = MolecularCalibration.Resolve(_viewSettings) == "infiniteDilution"
                ? Visibility.Visible : Visibility.Collapsed;
            // A DOSY selection is kept. Otherwise archived settings select 6, and a calibration
            // not in the list, including "infiniteDilution", falls to 4.
            if (_mode.SelectedIndex != 0)
                _mode.SelectedIndex = legacy ? 6 : MolecularCalibration.Resolve(_viewSettings) switch
                {
                    "ps" => 1, "ppg" => 2, "standard" => 3, "empirical" => 5, _ => 4
                };
            // A projection is inspectable without concentration application. Do not
            // infer an empirical exponent from laboratory/process metadata or reject
            // PS-development provenance twice; calculation preflight requires exact ν.
            _concentration.SelectedIndex = _viewSettings.ApplyConcentrationCorrection != true ? 0 : 1;
            // Only "constant" selects index 1; any other law, including null, shows as the family
            // law at index 0.
            _concentrationLaw.SelectedIndex = _viewSettings.ConcentrationLaw == "constant" ? 1 : 0;
            _fields["concNu"].Text = _viewSettings.ConcentrationNu.ToString("R", CultureInfo.InvariantCulture);
            // A missing K shows as an empty field.
            _fields["concK"].Text = _viewSettings.ConcentrationK?.ToString("R", CultureInfo.InvariantCulture) ?? "";
            _fields["concSource"].Text = _viewSettings.ConcentrationParameterSource;
        }
        finally { _restoringMolecular = false; }
    }
    /// <summary>
    /// Starts from a clone of the view settings. In DOSY mode the calibration is left as saved;
    /// every other mode writes its axis keyword. Parsing errors (FormatException) and
    /// ValidateConcentration failures are thrown to Replot, which keeps the previous plot.
    /// </summary>
    private AnalysisSettings ReadMolecularView()
    {
        var settings = AnalysisRunner.Clone(_viewSettings);
        if (AxisMode != "DOSY") settings.MolecularCalibration = AxisMode;
        settings.ApplyConcentrationCorrection = UseConcentration;
        if (UseConcentration)
        {
            // Empirical law is never inferred from project metadata. PS uses ν=0.5;
            // constant law needs K [(g/mol)/(m²/s)]. Both are explicit in the map.
            settings.ConcentrationLaw = _concentrationLaw.SelectedIndex == 1 ? "constant" : "family";
            // Commas are read as decimal points, so "0,5" parses as 0.5. K is parsed only for the
            // constant law, so a blank K field is ignored under the family law.
            settings.ConcentrationNu = double.Parse(_fields["concNu"].Text.Replace(',', '.'), CultureInfo.InvariantCulture);
            if (settings.ConcentrationLaw == "constant") settings.ConcentrationK = double.Parse(_fields["concK"].Text.Replace(',', '.'), CultureInfo.InvariantCulture);
            settings.ConcentrationParameterSource = _fields["concSource"].Text;
            MolecularCalibration.ValidateConcentration(settings);
        }
        return settings;
    }
    /// <summary>
    /// Control states are refreshed before the null-map check, so they update even with no map
    /// loaded. On any failure the previous plot stays, the view is marked invalid and export is
    /// disabled.
    /// </summary>
    private void Replot()
    {
        if (_restoringMolecular || _refreshingLanguage) return;
        _concentration.IsEnabled = !_busy && _mode.SelectedIndex != 0;
        _corrected.IsEnabled = !_busy && _mode.SelectedIndex == 0;
        // Every MwOSY mode forces the corrected axis on.
        if (_mode.SelectedIndex != 0) _corrected.IsChecked = true;
        _concentrationParameters.Visibility = UseConcentration ? Visibility.Visible : Visibility.Collapsed;
        _fields["concK"].IsEnabled = _concentrationLaw.SelectedIndex == 1;
        var map = Result; if (map == null) return;
        AnalysisSettings viewSettings;
        try
        {
            viewSettings = ReadMolecularView();
            // The projection model is compared by reference after SetMap; the projection is
            // rebuilt only when SetMap replaced that object.
            var previousProjection = ProjectionModel;
            Plot.SetMap(map, AxisMode, UseConcentration, _corrected.IsChecked == true, _threshold.Value, viewSettings);
            _viewValid = true;
            RefreshReferenceControls();
            RefreshCalibrationDescription(map, _corrected.IsChecked == true);
            _comparisonNote.Text = map.Options.Algorithm == "train-mf-historical" && map.Options.MfProtocol == "legacy-v1"
                ? T("Mapa histórico: la resta de mínimos puede sesgar D. Abra Modo avanzado, elija otro protocolo explícito y pulse Recalcular mapa · método elegido. Se guarda otra revisión, sin tocar el original.", "Legacy map: minimum subtraction may bias D. Open Advanced, choose another explicit protocol and Recalculate map · selected method. A separate revision is saved; original retained.")
                : T("Recalcular mapa usa el método elegido sobre las mismas atenuaciones guardadas y conserva fRef y fT. Cambiar sólo el selector no cambia el mapa mostrado.", "Recalculate map uses the selected method on the same saved attenuations and retains fRef and fT. Changing the selector alone does not change the displayed map.");
            if (!ReferenceEquals(previousProjection, ProjectionModel)) RefreshProjection();
            // A Gaussian field is dropped when it no longer matches the map, the current axis
            // values or the mode.
            if (GaussianField != null && !GaussianField.Matches(map, Plot.AxisValues, AxisMode))
                ClearGaussianField();
            // C is solute mass over solvent mass and shows 0 when solvent mass is not positive; 5
            // mg in 500 mg gives 0.01 mg/mg.
            _molecularNote.Text = AxisMode == "DOSY" ? T("D medido/calibrado. MwOSY ofrece PS o PPG a alta dilución, o un único modelo empírico de concentración desarrollado con PS.", "Measured/calibrated D. MwOSY offers high-dilution PS or PPG, or one shared empirical concentration model developed with PS.") : UiText.TranslateDisplay(MolecularCalibration.Equation(viewSettings) + "\n" + MolecularCalibration.Description(viewSettings)) + $" · C={(map.Project.Sample.SolventMassMg > 0 ? map.Project.Sample.SoluteMassMg / map.Project.Sample.SolventMassMg : 0d):G5} mg/mg";
            // Non-finite axis values mark bins outside the molecular domain; their count is
            // reported in the status below.
            var outside = Plot.AxisValues.Count(v => !double.IsFinite(v));
            string status = map.SolverStatus switch
            {
                "converged" => T("Convergencia numérica", "Numerically converged"),
                "silt_original_stop_reached" => T("Parada histórica SILT alcanzada · no certificado de óptimo", "SILT historical stop reached · not an optimality certificate"),
                "silt_lcurve_requires_review" => T("L-curve provisional · ensayos sin parada resuelta; revise λ", "Provisional L-curve · unresolved trials; review λ"),
                "support_requires_review" => T("Componentes pendientes de revisión", "Components require review"),
                "silt_iteration_limit" => T("Límite de iteraciones SILT", "SILT iteration limit"),
                _ => T("Ajuste exploratorio · revisar convergencia", "Exploratory fit · review convergence")
            };
            // Both MF statuses would otherwise fall to the exploratory default, so they are
            // overridden after the switch.
            if (map.SolverStatus == "mf_discrepancy_reached" || map.SolverStatus == "train_mf_discrepancy_reached")
                status = T("Criterio de residuo alcanzado · no validación de distribución", "Residual criterion reached · distribution not validated");
            if (map.SolverStatus == "mf_regularization_requires_review" || map.SolverStatus == "train_mf_requires_review")
                status = T("Requiere revisión: no supera residuo o convergencia; no aumente α para aprobar", "Review required: residual or convergence test failed; do not raise α to force approval");
            // If a map is both revised MF and signed v22, the v22 description on the next line
            // wins.
            if (map.Options.IsRevisedMf) _comparisonNote.Text = T("MF revisado: no resta mínimos. Residuo NNLS = referencia numérica, no ruido medido. Compare media D, moda y anchura por separado; un buen ajuste no garantiza la misma distribución. Originales y calibración conservados.", "Revised MF: no minimum subtraction. NNLS residual is a numerical reference, not measured noise. Compare mean D, mode and width separately; a good fit does not guarantee identical distributions. Originals and calibration preserved.");
            if (map.Options.IsSignedV22Mf) _comparisonNote.Text = TrainMfV22Presentation.Describe(map, UiText.Language);
            // The protocol is appended only for revised or v22 MF maps. Rank appears only when a
            // rank was selected, elapsed time only when positive, and the outside-domain count
            // only when nonzero.
            _status.Text = (map.Options.Engine == "native" ? "C#" : T("Referencia", "Reference")) + " · " + map.EffectiveMethod + ((map.Options.IsRevisedMf || map.Options.IsSignedV22Mf) ? " · " + map.Options.MfProtocol : "") + $" · {status} · {T("residual continuo", "continuous residual")} {map.ContinuousResidualText} · {map.Ppm.Length:N0} ppm × {map.Options.Bins} D" + (map.SelectedRank is null ? "" : $" · r={map.SelectedRank}") + (map.ElapsedSeconds > 0 ? $" · {map.ElapsedSeconds:F1} s" : "") + $"\n{System.IO.Path.GetFileName(map.Project.Sample.DataRoot)} · exp. {map.Project.Sample.ExperimentExpression}. {(map.Options.IsSupport ? T("Revise σ, límite de 4 tasas y compatibilidad del modelo discreto. ", "Review σ, the 4-rate cap and discrete-model compatibility. ") : T("Revise λ y convergencia antes de interpretar. ", "Review λ and convergence before interpretation. "))}{(outside > 0 ? $"{outside} {T("bins fuera del dominio", "bins outside the domain")}. " : "")}{T("No corrige convección. Masas aparentes.", "No convection correction. Apparent masses.")}";
            // λS is added only when the map reports a selected value.
            if (map.SelectedLambdaS is double lambda) _status.Text += $"\nλS ({T("mapa calculado", "computed map")}) = {lambda:G6}";
            _export.IsEnabled = _exportPng.IsEnabled = !_busy;
        }
        catch (Exception e)
        {
            _viewValid = false; _status.Text = e.Message + T(" El gráfico conserva la escala anterior.", " Plot retains the previous scale."); _export.IsEnabled = _exportPng.IsEnabled = false;
        }
        // Enablement is refreshed on success and failure alike, with the unchanged busy state.
        SetBusy(_busy);
        QueueAutomaticField();
        // Do not consume ~3.5%-of-axis estimates before the authoritative full Gaussian
        // surface exists. The field result queues a projection from its actual values.
        if (!AutomaticGaussianField || GaussianField != null) QueueProjection();
    }

    #endregion

}
