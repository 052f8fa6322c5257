/*
 * Works out diffusion-coefficient (D) ranges for the DOSY workflow and reports them. Neither async
 * method changes the settings; at most a proposal is stored. PreviewBatchMeasuredDAsync sends each
 * enabled batch ramp through the automatic planner and writes one status line per ramp.
 * EstimateDiffusionSpaceAsync builds one proposal from the selected peaks of the edited ramp and
 * keeps it with fingerprints of the input files and the scientific context.
 * RefreshDistributionSupportReview rebuilds the support text for the committed result from its
 * saved calibration rows and distribution arrays. Both async methods share IsBusy,
 * _runCancellation and the proposal fields, and both end by clearing the busy flag, disposing the
 * token source and re-raising ApplyDiffusionSpaceCommand's can-execute state.
 */
using System.Globalization;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Builds one project per enabled batch row, or uses the snapshot itself when the batch is
    /// empty, previews its measured D signals on a worker thread and hands them to
    /// AdaptiveDiffusionSupportPlanner.StartSignals for the initial range, bin count and
    /// admissible-signal count. A failing ramp becomes a "review" line instead of stopping the
    /// loop, while cancellation ends the whole preview.
    /// </summary>
    public async Task PreviewBatchMeasuredDAsync()
    {
        if (IsBusy) return;
        var template = CreateDosySnapshot(false);
        // The preview only exists for the automatic plan; with a manual range the status explains
        // how to enable it and returns before any proposal or busy state is touched.
        if (template.Settings.AutomaticSupport is null)
        {
            _diffusionSpaceStatus = T("El lote conserva el intervalo manual. Para previsualizar el plan automático, active «Intervalo D automático por rampa»; no se cambia la receta aquí.",
                "The batch retains the manual range. Enable ‘Automatic D range per ramp’ to preview the automatic plan; this action does not change the recipe.");
            OnPropertyChanged(nameof(DiffusionSpaceStatus));
            return;
        }
        var plans = new List<AnalysisProject>();
        // With rows present only enabled ones are planned, so a batch whose rows are all disabled
        // yields an empty plan list, handled after the loop.
        if (BatchSamples.Count == 0) plans.Add(template);
        else foreach (var row in BatchSamples.Where(s => s.Enabled))
        {
            var p = AnalysisRunner.Clone(template);
            p.SampleName = row.Name;
            // Rows that point at the project's own sample keep the template's sample; any other
            // row gets a cloned configuration, so the preview works on its own copy.
            if (!ReferenceEquals(row.Configuration, _project.Sample))
                p.Sample = AnalysisRunner.Clone(row.Configuration);
            // Each plan starts with new, empty Samples and Runs collections rather than the ones
            // cloned from the template.
            p.Samples = new(); p.Runs = new(); plans.Add(p);
        }
        var lines = new List<string>();
        // Starting a preview discards any earlier single-ramp proposal, so the apply command
        // cannot act on a proposal that no longer matches the status text.
        _diffusionSpaceProposal = null; _diffusionProposalSample = null;
        try
        {
            // Incompatible settings throw here, before the token source exists and before IsBusy
            // is set; the outer catch shows the message and the finally block still runs.
            AdaptiveDiffusionSupportPlanner.RequireCompatible(template.Settings);
            _runCancellation = new();
            var ct = _runCancellation.Token;
            IsBusy = true;
            if (plans.Count == 0) lines.Add(T("No hay rampas marcadas.", "No ramps selected."));
            foreach (var plan in plans)
            {
            // Cancellation is checked between ramps as well as passed into the worker task, so a
            // cancel request stops the loop at the next ramp at the latest.
            ct.ThrowIfCancellationRequested();
            try
            {
                var preview = await Task.Run(() => PreviewSelectedMeasuredD(plan, plan.Settings.MinimumDiffusion, plan.Settings.MaximumDiffusion, ct), ct);
                var rows = preview.Review.Signals;
                // rows[0].BSi supplies the gradient values for every signal of the ramp; an empty
                // signal list throws here and is reported by the inner catch as a ramp to review.
                // The last argument marks the single-signal case.
                var diagnostic = AdaptiveDiffusionSupportPlanner.StartSignals(rows[0].BSi, rows.Select(s => s.SignedSignal).ToArray(),
                    rows.Select(s => s.Ppm.Value).ToArray(), plan.Settings.MinimumDiffusion, plan.Settings.MaximumDiffusion,
                    plan.Settings.GridSize, plan.Settings.AutomaticSupport, preview.InputSha256, rows.Length, ct, rows.Length == 1);
                // A successful ramp adds a line such as name · exp. · pdata/n: minimum … maximum
                // ×10⁻⁹ m²/s · bins · eligible/total admissible signals.
                lines.Add($"{plan.SampleName} · exp. {plan.Sample.ExperimentExpression} · pdata/{plan.Sample.ProcessNumber}: {diagnostic.InitialMinimumD:G5} … {diagnostic.InitialMaximumD:G5} ×10⁻⁹ m²/s · {diagnostic.InitialBins} bins · {diagnostic.EligibleSampleSignals}/{rows.Length} " +
                    T("señales admisibles", "admissible signals"));
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { lines.Add(plan.SampleName + " · exp. " + plan.Sample.ExperimentExpression + ": " + T("revisar", "review") + " · " + ex.Message); }
            // The status is rewritten and announced after every ramp, so lines accumulate on
            // screen while later ramps are still being previewed.
            _diffusionSpaceStatus = T("Intervalos iniciales por rampa (no finales). Sin inversión ni cambios en el lote.",
                "Initial per-ramp ranges (not final). No inversion or batch changes.") + "\n" + string.Join("\n", lines);
            OnPropertyChanged(nameof(DiffusionSpaceStatus));
            }
            // Only reached with batch rows that are all disabled: the loop never ran, so the
            // status becomes the single "No ramps selected" line instead of the header.
            if (plans.Count == 0) _diffusionSpaceStatus = lines[0];
        }
        catch (OperationCanceledException) { _diffusionSpaceStatus = T("Vista previa cancelada; no se aplicó ningún intervalo.", "Preview cancelled; no range was applied."); }
        catch (Exception ex) { _diffusionSpaceStatus = ex.Message; }
        finally
        {
            IsBusy = false;
            // The null-conditional dispose covers the exit taken when RequireCompatible threw
            // before a token source was created.
            _runCancellation?.Dispose(); _runCancellation = null;
            // The proposal fields were cleared above, so the apply command must re-evaluate
            // whether it can execute.
            ApplyDiffusionSpaceCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(DiffusionSpaceStatus));
        }
    }

    /// <summary>
    /// Returns an empty string when the sample is null or keeps no mapping error; otherwise the
    /// warning starts with a newline so it can be appended straight onto the proposal status.
    /// </summary>
    private static string DiffusionMappingNotice(SampleConfiguration sample)
    {
        if (string.IsNullOrWhiteSpace(sample?.SelectionMappingError)) return "";
        return UiText.Language == "es"
            ? "\nAviso: la asignación original sigue pendiente de revisión. Este diagnóstico verifica los índices y ppm propios sólo para leer las atenuaciones; no acepta ni resuelve el error conservado. Revise y confirme las señales de esta rampa antes de aplicar la propuesta."
            : "\nWarning: the original signal assignment still requires review. This diagnostic checks its own indices and ppm only to read the attenuations; it does not accept or resolve the retained error. Review and confirm this ramp's signals before applying the proposal.";
    }

    private static void ValidateDiagnosticPeakCoordinates(SpectrumData spectrum, PeakSelection[] peaks)
    {
        var axis = spectrum.Ppm;
        // Tolerance is 0.51 times the spacing of the first two axis points, used for every peak.
        // With spacing 0.002 ppm it is 0.00102; a peak at 7.2605 passes against an axis value of
        // 7.2600 but fails against 7.2620. With fewer than two points it is NaN, so every peak is
        // rejected; an empty peak array passes.
        var tolerance = axis.Length > 1 ? Math.Abs(axis[1] - axis[0]) * 0.51 : double.NaN;
        foreach (var peak in peaks)
        {
            // SpectrumIndex is one-based here; an index of 0 or past the axis fails the range
            // tests before axis[index] is read, because || stops at the first true test.
            var index = peak.SpectrumIndex - 1;
            if (!double.IsFinite(tolerance) || tolerance <= 0 || index < 0 || index >= axis.Length || !double.IsFinite(peak.Ppm) ||
                !double.IsFinite(axis[index]) || Math.Abs(axis[index] - peak.Ppm) > tolerance)
                throw new InvalidOperationException(UiText.Language == "es"
                    ? $"La señal «{peak.Label}» no coincide con su índice y eje ppm original. Actualice el espectro y revise sus señales; no se reasignan índices ni se acepta la asignación automáticamente."
                    : $"Signal '{peak.Label}' does not match its index and original ppm axis. Refresh the spectrum and review its signals; indices are not reassigned and the assignment is not accepted automatically.");
        }
    }
    /// <summary>
    /// Rebuilds ResultSupportReview from the committed results: a line from the saved
    /// automatic-support diagnostic, if any row has one, followed by a support check of the shown
    /// distribution mapped back to measured D. The property is announced on both exit paths.
    /// </summary>
    private void RefreshDistributionSupportReview()
    {
        ResultSupportReview = "";
        // Only the first calibration row containing the status key is read.
        var auto = _results?.Calibration.Rows.FirstOrDefault(r => r.ContainsKey("AutomaticDiffusionSupportStatus"));
        var autoText = "";
        if (auto is not null)
        {
            var es = UiText.Language == "es";
            // Each field is parsed with invariant culture and shown in the UI culture with six
            // significant digits; a missing, unparsable or non-finite value shows as a dash.
            string Value(string key)
                => double.TryParse(auto.GetValueOrDefault("AutomaticDiffusionSupport" + key), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
                    ? value.ToString("G6", UiText.Culture) : "—";
            // Unknown status strings fall back to a generic review message instead of failing.
            var status = auto["AutomaticDiffusionSupportStatus"] switch
            {
                "operationally-closed" => es ? "extremos por debajo del criterio operativo" : "endpoints below the operational criterion",
                "visibility-limit-review" => es ? "revisar: sensibilidad insuficiente en el borde" : "review: insufficient endpoint sensitivity",
                "resource-limit-review" => es ? "revisar: límite de recursos o resolución" : "review: resource or resolution limit",
                "iteration-limit-review" => es ? "revisar: borde pendiente tras dos ampliaciones" : "review: endpoint still unresolved after two expansions",
                "solver-review" => es ? "inversión pendiente de revisión" : "inversion requires review",
                "no-signal-review" => es ? "sin amplitud positiva de analito" : "no positive analyte amplitude",
                _ => es ? "revise el diagnóstico de soporte guardado" : "review the saved support diagnostic"
            };
            autoText = $"{(es ? "Esta revisión · D medida automática: " : "This revision · automatic measured D: ")}{Value("MinimumMeasuredD")} … {Value("MaximumMeasuredD")} ×10⁻⁹ m²/s · {Value("Bins")} bins · {status}\n";
        }
        // The check needs results and X and Y arrays of equal length with at least two points;
        // otherwise only the automatic line, which may be empty, is kept.
        if (_results is not null && DistributionY.Length == DiffusionX.Length && DiffusionX.Length > 1)
        {
            // The committed result may already be a calibrated concentrated/log PDF.
            // Invert the saved contract exactly. A missing finite factor must not
            // become an actual factor of one: that would certify raw amplitude support
            // on a different X axis and can reject a valid calibrated result.
            var factor = _results.DistributionContracts?.TotalFactor ?? double.NaN;
            // Fallback is the first finite positive TotalCorrectionFactor in the calibration rows;
            // with none, FirstOrDefault yields 0, which the next test rejects.
            if (!double.IsFinite(factor) || factor <= 0)
                factor = _results.Calibration.Rows.Select(r => NativeAnalysisService.Read(r, "TotalCorrectionFactor"))
                    .FirstOrDefault(v => double.IsFinite(v) && v > 0);
            if (!double.IsFinite(factor) || factor <= 0)
            {
                ResultSupportReview = UiText.Language == "es"
                    ? "No se puede verificar el soporte en D medida: esta revisión no conserva un factor total utilizable. Se muestra el eje calibrado guardado, sin deducir un factor igual a uno ni modificar resultados. Los círculos naranjas sólo marcan extremos no nulos conservados."
                    : "Measured-D support cannot be verified: this revision does not retain a usable total factor. The saved calibrated axis is displayed without assuming a factor of one or changing results. Orange circles only mark conserved nonzero endpoints.";
                ResultSupportReview = autoText + ResultSupportReview;
                OnPropertyChanged(nameof(ResultSupportReview));
                return;
            }
            // Dividing the calibrated axis by the total factor gives measured D: DiffusionX 2.4
            // with factor 1.2 becomes 2.0.
            var measured = DiffusionX.Select(v => v / factor).ToArray();
            try
            {
                // Molecular weight is passed only when it lines up point for point with the
                // distribution; otherwise null is passed.
                ResultSupportReview = DistributionSupportReviewService.Evaluate(measured, DistributionY,
                        MolecularWeightX.Length == DistributionY.Length ? MolecularWeightX : null)
                    .Describe(UiText.Language);
            }
            catch (Exception ex)
            {
                // Evaluation errors become text, so a refresh does not throw for them.
                ResultSupportReview = (UiText.Language == "es" ? "Diagnóstico de soporte no disponible: " : "Support review unavailable: ") + ex.Message;
            }
            ResultSupportReview += UiText.Language == "es"
                ? "\nCírculos naranjas abiertos: extremos no nulos de los datos conservados; no se añaden colas. Cambiar el espacio D sólo afectará a una revisión nueva, no al resultado mostrado."
                : "\nOpen orange circles: nonzero ends of conserved data; no tails are added. Changing D support affects only a new revision, not the displayed result.";
        }
        // Preserve the automatic report even when this older result lacks the finite
        // calibration axis needed to recheck the displayed distribution's support.
        ResultSupportReview = autoText + ResultSupportReview;
        OnPropertyChanged(nameof(ResultSupportReview));
    }

    // Exploratory estimate from the selected peaks. It never runs the inversion.
    public async Task EstimateDiffusionSpaceAsync()
    {
        // As with the batch preview, a request made while busy is ignored.
        if (IsBusy) return;
        try
        {
            _diffusionSpaceProposal = null;
            _diffusionProposalSample = null;
            var snapshot = CreateDosySnapshot(false);
            // Only enabled peaks are used, each cloned, and an empty selection throws into the
            // catch below before any file is read.
            var selectedPeaks = snapshot.Sample.Peaks.Where(p => p.Enabled).Select(AnalysisRunner.Clone).ToArray();
            if (selectedPeaks.Length == 0) throw new InvalidOperationException(UiText.Language == "es"
                ? "Seleccione al menos una señal de la rampa editada. No se estima el soporte a partir de los píxeles del resultado archivado."
                : "Select at least one signal in the edited ramp. Support is not estimated from archived plot pixels.");
            // The context fingerprint is captured before any await and compared after the
            // estimate; a change in between discards the proposal.
            var capturedContext = ScientificContextFingerprint;
            var diagnostic = AnalysisRunner.Clone(snapshot);
            // References are intentionally ignored by this estimate; only the
            // private diagnostic copy is cleared.
            diagnostic.Sample.References = new();
            diagnostic.Sample.ReferenceAssignmentErrors.Clear();
            diagnostic.Sample.ReferenceFactorTransfer = null;
            diagnostic.Sample.NoInternalReferenceDecision = null;
            _runCancellation = new();
            var ct = _runCancellation.Token;
            IsBusy = true;
            _diffusionSpaceStatus = UiText.Language == "es"
                ? "Leyendo la rampa editada y estimando D medido… Preparación nativa y diagnóstico exploratorio; sin ILT ni cambios de referencias."
                : "Reading the edited ramp and estimating measured D… Native preparation and exploratory diagnostic; no ILT or reference changes.";
            OnPropertyChanged(nameof(DiffusionSpaceStatus));
            var trace = new TraceabilityService();
            var numbers = PelbeTor.Core.ExperimentExpression.Parse(snapshot.Sample.ExperimentExpression);
            var manifest = await trace.CreateInputManifestAsync(snapshot.Sample.DataRoot, numbers, snapshot.Sample.ProcessNumber, ct);
            // This hash of the input manifest, taken before any data is read, is the reference for
            // the change check after the estimate.
            var originalHash = TraceabilityService.ContentFingerprint(manifest);
            if (!string.IsNullOrWhiteSpace(snapshot.Sample.SelectionMappingError))
            {
                // With a retained mapping error, the selected peaks are checked against the first
                // experiment's spectrum and a mismatch throws. Only after that check is the error
                // cleared, and only on the diagnostic copy; the snapshot keeps it for the notice
                // in the status.
                ValidateDiagnosticPeakCoordinates(await Task.Run(() => new BrukerSpectrumService().Load(snapshot.Sample.DataRoot, numbers[0], snapshot.Sample.ProcessNumber), ct), selectedPeaks);
                // Confirmed original coordinates mean no material alignment is present.
                diagnostic.Sample.SelectionMappingError = "";
            }
            AnalysisRunner.Validate(diagnostic, requireDistinctPeaks: true);
            var job = AnalysisRunner.CreateJob(diagnostic, new RunRecord { RunId = Guid.NewGuid() });
            // Preparation runs on a worker thread, with the token passed both to Compute and to
            // Task.Run.
            var prepared = await Task.Run(() => new NativeAnalysisService().Compute(diagnostic, job, null, ct, analyzeSignals: true), ct);
            var signals = selectedPeaks.Select(p => ExtractWorkbenchSignal(prepared, p, snapshot.Settings, originalHash,
                "Diffusion-support proposal; original editor extraction")).ToArray();
            double minimum; double maximum;
            // In kernel mode the bounds are the declared coefficients times
            // prepared.BaseCoefficient, e.g. 0.1 and 10 give one tenth and ten times the base.
            if (snapshot.Settings.InversionAxisMode == "kernel")
            {
                minimum = snapshot.Settings.MinimumKernelCoefficient * prepared.BaseCoefficient;
                maximum = snapshot.Settings.MaximumKernelCoefficient * prepared.BaseCoefficient;
            }
            else if (snapshot.Settings.AutomaticSupport is not null || snapshot.Settings.SupportPolicy is not null ||
                     (!snapshot.Sample.References.Any(r => r.Enabled) && snapshot.Sample.ReferenceFactorTransfer is null))
            {
                // Declared measured bounds are used as they are; the historical
                // corrected bounds of a reference-free ramp are brought back to
                // measured D with the temperature factor.
                var estimateTemperatureFactor = snapshot.Settings.AutomaticSupport is null && snapshot.Settings.SupportPolicy is null
                    ? prepared.Temperature.Factor : 1d;
                // With neither automatic support nor a policy the stored bounds are divided by the
                // temperature factor: 0.5 with a factor of 1.25 gives 0.4. Otherwise the factor is
                // 1 and the bounds pass through unchanged.
                minimum = snapshot.Settings.MinimumDiffusion / estimateTemperatureFactor;
                maximum = snapshot.Settings.MaximumDiffusion / estimateTemperatureFactor;
            }
            else throw new InvalidOperationException(UiText.Language == "es"
                ? "Las atenuaciones D son estimables sin TTMS, pero estos límites históricos están corregidos. Declare primero Dmin/Dmax medidos o el convenio kernel; no se inventa fRef para compararlos."
                : "D attenuations can be estimated without TTMS, but these historical bounds are corrected. First declare measured Dmin/Dmax or kernel convention; fRef is not invented to compare them.");
            // The diagnostic depends on the attenuation shape, not on absolute
            // intensity scale: normalize a private copy of each trace.
            var normalized = signals.Select(s => { var scale = s.Intensity.Select(Math.Abs).Max(); return s.Intensity.Select(v => v / scale).ToArray(); }).ToArray();
            // signals[0].BSi supplies the gradient values for every normalized trace, and each
            // signal's ppm is passed alongside.
            var proposal = await Task.Run(() => SampleDiffusionLinearDiagnostic.Suggest(
                signals[0].BSi, normalized, minimum, maximum, signals.Select(s => s.Ppm.Value).ToArray(), null, ct), ct);
            // The manifest is rebuilt after the estimate; a different hash or a changed scientific
            // context means the data or settings moved during the awaits, and the proposal is
            // dropped.
            var reloaded = await trace.CreateInputManifestAsync(snapshot.Sample.DataRoot, numbers, snapshot.Sample.ProcessNumber, ct);
            ct.ThrowIfCancellationRequested();
            if (originalHash != TraceabilityService.ContentFingerprint(reloaded) || capturedContext != ScientificContextFingerprint)
                throw new InvalidOperationException(UiText.Language == "es"
                    ? "La entrada o configuración cambió durante la estimación. No se aplica la propuesta; repita la lectura."
                    : "Input or settings changed during estimation. The proposal is not applied; read again.");
            // The proposal is stamped with the context and input hash it came from; the same
            // values and a clone of the sample are kept in the fields beside it.
            proposal = proposal with { AcquisitionFingerprint = capturedContext, OriginalContentSha256 = originalHash };
            _diffusionSpaceProposal = proposal;
            _diffusionProposalContext = capturedContext;
            _diffusionProposalOriginals = originalHash;
            _diffusionProposalSample = AnalysisRunner.Clone(snapshot.Sample);
            _diffusionSpaceStatus = (UiText.Language == "es"
                    ? $"Propuesta para {snapshot.SampleName} · exp. {snapshot.Sample.ExperimentExpression}\n"
                    : $"Proposal for {snapshot.SampleName} · exp. {snapshot.Sample.ExperimentExpression}\n")
                + proposal.Describe(UiText.Language) + DiffusionMappingNotice(snapshot.Sample) + "\nOriginals SHA-256 " + originalHash;
            StatusText = UiText.Language == "es" ? "Espacio D estimado; pendiente de aplicación explícita" : "D support estimated; explicit application pending";
        }
        catch (OperationCanceledException)
        {
            // The proposal fields stay cleared from the start of the method, so a cancelled
            // estimate leaves nothing to apply.
            _diffusionSpaceStatus = UiText.Language == "es" ? "Estimación cancelada; configuración y resultados conservados." : "Estimation cancelled; settings and results retained.";
        }
        catch (Exception ex)
        {
            _diffusionSpaceStatus = (UiText.Language == "es" ? "No se ha estimado un nuevo espacio D: " : "No new D support was estimated: ") + ex.Message;
        }
        finally
        {
            IsBusy = false;
            _runCancellation?.Dispose();
            _runCancellation = null;
            OnPropertyChanged(nameof(DiffusionSpaceStatus));
            // The proposal fields changed on every path, so the apply command re-queries whether
            // it can execute.
            ApplyDiffusionSpaceCommand.RaiseCanExecuteChanged();
        }
    }
}
