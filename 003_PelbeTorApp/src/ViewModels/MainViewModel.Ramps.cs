/*
 * Handles the ramp side of the main view model, where a ramp is a block of acquisitions. It
 * resolves requested acquisitions, copies a calibration profile onto the current sample and runs a
 * background reference propagation check. That check fills the check rows, exports a report and
 * stores its state in the _referencePropagation* fields, which are bound to one project object and
 * one _projectStateVersion. It also caches whether the selection lies inside a larger complete
 * acquired block and offers a command to widen the range to that block. NotifyRampContext is the
 * shared refresh point: scope changes, batch edits, coverage updates, hydration and preview
 * invalidation all end in it, and it raises the dependent properties and command states.
 */
using System.Collections.Specialized;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using PelbeTor.Core;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;
using PelbeTor.App.Infrastructure;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Requests every acquisition discovery implicit in the current configuration.</summary>
    public NumericExperimentInfo[] ProbeLibraryAcquisitions()
    {
        // A missing data folder yields an empty array here. The calibration path
        // (ApplyProbeLibraryAsync) throws instead.
        if (!Directory.Exists(DataRoot)) return Array.Empty<NumericExperimentInfo>();
        var wanted = PelbeTor.Core.ExperimentExpression.Parse(ExperimentExpression);
        var all = _spectrumService.Discover(DataRoot, ProcessNumber);
        // The result follows the order of the parsed expression, not discovery order. A requested
        // number with no discovered acquisition throws InvalidDataException. Two acquisitions with
        // the same number make SingleOrDefault throw InvalidOperationException.
        return wanted.Select(n =>
            all.SingleOrDefault(e => e.Number == n)
            ?? throw new InvalidDataException("Missing acquired experiment.")).ToArray();
    }

    /// <summary>
    /// Applies a calibration profile to the current sample. Discovery runs on the thread pool, and
    /// the acquisitions are then filtered by the profile's own expression. Every check that can
    /// throw runs before the first sample field is written, so a rejected profile leaves the sample
    /// unchanged.
    /// </summary>
    public async Task ApplyProbeLibraryAsync(CalibrationProfile profile, CancellationToken ct)
    {
        if (!Directory.Exists(DataRoot)) throw new InvalidDataException("The sample data folder is unavailable for calibration.");
        // The token only stops the task from starting; Discover itself does not receive it, so a
        // discovery already running finishes before cancellation is seen.
        var all = await Task.Run(() => _spectrumService.Discover(DataRoot, ProcessNumber), ct);
        // A null profile expression is passed on as an empty string.
        var available = expressionProfileExperiments(profile.ExperimentExpression ?? "", all);
        if (available.Count == 0) throw new InvalidDataException("This configuration has no acquired spectra.");
        // Each ramp found in the filtered acquisitions is described onto the same sample, one
        // after another, before any profile field is copied.
        foreach (var ramp in RampDetector.Split(available)) RampDetector.Describe(_project.Sample, ramp);
        // From here the profile is copied field by field. The only derived value is the minimum
        // probability: with PreciseMethod true and SignalAlgorithm exactly "Point" (ordinal,
        // case-sensitive), it is 0.50 whatever the profile holds, so a profile value of 0.9 is
        // ignored. With "Peak" the 0.9 is kept.
        _project.Sample.ShowNegativeAreas = profile.ShowNegativeAreas;
        // This reads PreciseMethod and SignalAlgorithm from the profile being applied, so the
        // order of the later assignments of both does not change which minimum probability is
        // chosen.
        _project.Sample.MinimumProbability = profile.PreciseMethod && profile.SignalAlgorithm == "Point" ? .50 : profile.MinimumProbability;
        _project.Sample.NoiseCriterion = profile.NoiseCriterion;
        _project.Sample.ProcessingFlow = profile.ProcessingFlow;
        _project.Sample.OperatingMethod = profile.OperatingMethod;
        _project.Sample.PreciseMethod = profile.PreciseMethod;
        _project.Sample.UseMatchingReferenceOnly = profile.UseMatchingReferenceOnly;
        _project.Sample.ReferenceMaximumResidual = profile.ReferenceMaximumResidual;
        // An explicit narrowing cast; if the profile value is floating-point its fraction is
        // dropped, for example 2.9 becomes 2.
        _project.Sample.ReferenceMaximumDeviationCount = (int)profile.ReferenceMaximumDeviationCount;
        _project.Sample.ReferenceMinimumScale = profile.ReferenceMinimumScale;
        _project.Sample.ReferenceMaximumScale = profile.ReferenceMaximumScale;
        // Only an empty string takes the fallback helper. A null value passes through as null,
        // because null?.Length == 0 evaluates to false.
        _project.Sample.ReferenceNotFoundBehavior = profile.ReferenceNotFoundBehavior?.Length == 0 ? originalReferenceNotFoundBehavior(profile, active("referenceDuplicateBandsShape")) : profile.ReferenceNotFoundBehavior;
        _project.Sample.RequireReferenceAgreement = profile.RequireReferenceAgreement;
        _project.Sample.ReferenceMaximumInterquartileRange = profile.ReferenceMaximumInterquartileRange;
        _project.Sample.SignalAlgorithm = profile.SignalAlgorithm;
        _project.Sample.MinimumCoverage = profile.MinimumCoverage;
        _project.Sample.UseSeriesReference = profile.UseSeriesReference;
        _project.Sample.PhaseCorrection = profile.PhaseCorrection;
        _project.Sample.ZeroFillFTLevel = profile.ZeroFillFTLevel;
        _project.Sample.Excision = profile.Excision;
        _project.Sample.ExcisionCoefficient = profile.ExcisionCoefficient;
        _project.Sample.ShowMultiplicities = profile.ShowMultiplicities;
        _project.Sample.MultiplicityChemShift = profile.MultiplicityChemShift;
        _project.Sample.MultiplicityJ = profile.MultiplicityJ;
        _project.Sample.SEArea = profile.SEArea;
        _project.Sample.SURE = profile.SURE;
        _project.Sample.OTAS = profile.OTAS;
        _project.Sample.S_OTAS = profile.S_OTAS;
        _project.Sample.RangeOfAnalysisPercentage = profile.RangeOfAnalysisPercentage;
        _project.Sample.ReferenceCheckMode = profile.ReferenceCheckMode;
        _project.Sample.ReferenceFactorModel = profile.ReferenceFactorModel;
        _project.Sample.ChemicalComposition = profile.ChemicalComposition;
        _project.Sample.MaximumSplitRelativeError = profile.MaximumSplitRelativeError;
        _project.Sample.ExtractPeakSNRsResult = profile.ExtractPeakSNRsResult;
        _project.Sample.CalculateConfidenceIntervals = profile.CalculateConfidenceIntervals;
        _project.Sample.MinimumTotalProbability = profile.MinimumTotalProbability;
        _project.Sample.MinimumNoiseFreeProbability = profile.MinimumNoiseFreeProbability;
        _project.Sample.MinimumTotalSmallSignalProbability = profile.MinimumTotalSmallSignalProbability;
        _project.Sample.MinimumNoiseFreeSmallSignalProbability = profile.MinimumNoiseFreeSmallSignalProbability;
        _project.Sample.SmallSignalRatio = profile.SmallSignalRatio;
        _project.Sample.MinimumPeakPicksPerSplit = profile.MinimumPeakPicksPerSplit;
        _project.Sample.ChemicalShiftOffsetPPM = profile.ChemicalShiftOffsetPPM;
        _project.Sample.FilterPoints = profile.FilterPoints;
        _project.Sample.EnableAssignmentMode = profile.EnableAssignmentMode;
        _project.Sample.ProcessSingleConfirmedSplit = profile.ProcessSingleConfirmedSplit;
        _project.Sample.MultipletMaximumJ = profile.MultipletMaximumJ;
        _project.Sample.ExtractPeakPositionProbabilityResult = profile.ExtractPeakPositionProbabilityResult;
        _project.Sample.ExtractCompleteSplitRecallResult = profile.ExtractCompleteSplitRecallResult;
        _project.Sample.ExtractSplitMisassignmentProbabilityResult = profile.ExtractSplitMisassignmentProbabilityResult;
        _project.Sample.ExtractSplitRelativeErrorResult = profile.ExtractSplitRelativeErrorResult;
        _project.Sample.ExtractPeakConfidenceIntervalsResult = profile.ExtractPeakConfidenceIntervalsResult;
        _project.Sample.ExtractShortListedSplitsResult = profile.ExtractShortListedSplitsResult;
        _project.Sample.ExtractInvalidSplitIssuesResult = profile.ExtractInvalidSplitIssuesResult;
        _project.Sample.ExtractPreliminarySplitImpactResult = profile.ExtractPreliminarySplitImpactResult;
        _project.Sample.ExtractAssignmentGridResult = profile.ExtractAssignmentGridResult;
        _project.Sample.ExtractMinimumSNRResult = profile.ExtractMinimumSNRResult;
        _project.Sample.ExtractReferenceCenterShiftResult = profile.ExtractReferenceCenterShiftResult;
        _project.Sample.ExtractNoiseNormalizedSplitResult = profile.ExtractNoiseNormalizedSplitResult;
        _project.Sample.ExtractReferenceFactorsResult = profile.ExtractReferenceFactorsResult;
        _project.Sample.ExtractFittingErrorResult = profile.ExtractFittingErrorResult;
        _project.Sample.ExtractPeakPicksPerSplitResult = profile.ExtractPeakPicksPerSplitResult;
        _project.Sample.ExtractSmallSignalColumnsResult = profile.ExtractSmallSignalColumnsResult;
        // Records which protocol source the sample settings came from.
        _project.Sample.CalibrationProtocolSourceHash = profile.SourceHash;
        // Once every field is set, the selected batch sample rebuilds its preparation view, and
        // ResetD20 runs last.
        SelectedBatchSample?.RefreshPreparation();
        ResetD20();
    }

    /// <summary>Raised when explicit comparison results become stale and must be recalculated before export.</summary>
    public event EventHandler? ReferencePropagationChecksRequested;

    public bool HasReferencePropagationChecks => ReferencePropagationChecks.Count > 0;
    /// <summary>
    /// This is true only while the view model is busy; a state left at "running" after IsBusy drops
    /// reads as false.
    /// </summary>
    public bool IsCheckingReferencePropagation => IsBusy && _referencePropagationCheckState == "running";
    public string ReferencePropagationCheckReportPath => _referencePropagationCheckReportPath;
    public string ReferencePropagationCheckReportHash => _referencePropagationCheckHash;
    /// <summary>
    /// For example, 3 rows of 4 expected in state "complete" gives "3/4 standards checked · check
    /// complete". Any state without its own arm, including "running", "stale" and empty, gets the
    /// in-progress wording. A missing timestamp shows a dash; otherwise it is local time in the
    /// short "g" format of UiText.Culture.
    /// </summary>
    public string ReferencePropagationCheckSummary =>
        ReferenceText.Pick("Última comprobación de propagación: ", "Last propagation check: ")
        + ReferencePropagationChecks.Count + "/" + _referencePropagationExpectedChecks
        + ReferenceText.Pick(" referencias comprobadas · ", " standards checked · ")
        + _referencePropagationCheckState switch
        {
            "complete" => ReferenceText.Pick("comprobación terminada", "check complete"),
            "cancelled" => ReferenceText.Pick("cancelada · incompleta", "cancelled · incomplete"),
            "unavailable" => ReferenceText.Pick("no disponible · incompleta", "unavailable · incomplete"),
            _ => ReferenceText.Pick("en curso", "in progress"),
        }
        + " · " + (_referencePropagationCheckedAt?.ToLocalTime().ToString("g", UiText.Culture) ?? "—")
        + ReferenceText.Pick(". Diagnóstico, no asignación ni cálculo. Las comprobaciones guardadas no sustituyen una nueva revisión si cambia la configuración.",
            ". A diagnostic, not an assignment or calculation. Saved checks do not replace a new review after configuration changes.");
    public string ReferencePropagationCheckInstructions => ReferenceText.Pick(
        "Se comprueban por separado presencia, diagnóstico puntual y extracción solicitada. En destinos se describe el máximo más cercano, sin asignarlo; antes de aplicar, el resolvedor y el control de ventana comprueban el punto realmente seleccionado. Si falla el origen, no cambia ninguna asignación del lote. Un destino dudoso no se excluye ni se fuerza. Ruido: compatibilidad desconocida.",
        "Presence, point diagnostic and requested extraction are checked separately. Destination checks describe the nearest maximum without assigning it; before application, the resolver and window guard check the actual selected point. A failed source changes no batch assignments. A doubtful destination is neither excluded nor forced. Noise compatibility remains unknown.");

    /// <summary>
    /// Resets all check state when the rows belong to a different project object than the current
    /// one. It then refreshes each row's language and raises change notifications for the six
    /// check-related properties.
    /// </summary>
    private void NotifyReferencePropagationChecks()
    {
        // A check is meaningful only for the review that produced it. Scope/preference changes
        // inside the same project update the gate and language in place. Loading or replacing
        // a project removes stale rows because their signal sets and calculation configuration no
        // longer describe the visible work.
        if (_referencePropagationCheckProject is not null &&
            !ReferenceEquals(_referencePropagationCheckProject, _project))
        {
            ReferencePropagationChecks.Clear();
            _referencePropagationCheckReportPath = "";
            _referencePropagationCheckHash = "";
            _referencePropagationCheckedAt = null;
            _referencePropagationCheckState = "";
            _referencePropagationExpectedChecks = 0;
            // Clearing the owner means later calls skip this reset until a new pass assigns an
            // owner.
            _referencePropagationCheckProject = null;
        }
        foreach (var check in ReferencePropagationChecks)
            check.RefreshLanguage();
        foreach (var name in new[] { nameof(HasReferencePropagationChecks), nameof(IsCheckingReferencePropagation), nameof(ReferencePropagationCheckSummary), nameof(ReferencePropagationCheckInstructions), nameof(ReferencePropagationCheckReportPath), nameof(ReferencePropagationCheckReportHash) })
            OnPropertyChanged(name);
    }

    /// <summary>
    /// Runs one propagation check pass. It returns true only when the pass completes and a report
    /// path was recorded. It returns false when the source is not calculated, when there is nothing
    /// to check, when the project changed during the pass, or on failure. Cancellation is rethrown.
    /// </summary>
    public async Task<bool> EvaluateReferencePropagationAsync(
        SampleConfiguration source, CancellationToken ct = default)
    {
        var projectForChecks = _project;
        // Unlike the reset in NotifyReferencePropagationChecks, this one also fires when no owner
        // is recorded, as long as rows exist. The owner is not cleared here because it is
        // reassigned below.
        if (ReferencePropagationChecks.Count > 0 &&
            !ReferenceEquals(_referencePropagationCheckProject, projectForChecks))
        {
            ReferencePropagationChecks.Clear();
            _referencePropagationCheckReportPath = "";
            _referencePropagationCheckHash = "";
            _referencePropagationCheckedAt = null;
            _referencePropagationCheckState = "";
            // A replacement review has not checked anything yet. Keeping the previous
            // denominator would make an unrelated review appear partly evaluated.
            _referencePropagationExpectedChecks = 0;
        }
        // A null source also lands here, since null does not equal "Calculado". The comparison is
        // exact and ordinal.
        if (source?.PreparationState != "Calculado")
        {
            NotifyReferencePropagationChecks();
            return false;
        }
        // The scan is copied to a local so that the background work, the export and the handlers
        // all use the same object even if _referenceScan is replaced meanwhile.
        var scan = _referenceScan;
        // This throw happens before the state becomes "running", so it leaves any earlier state in
        // place, apart from the reset above.
        if (scan?.Signal is null)
            throw new InvalidOperationException(ReferenceText.Pick("La señal de referencia de origen no está disponible.", "The source reference signal is not available."));
        // Targets are ready batch records other than the source's own signature that carry some
        // reference evidence: a ready reference, a selected point or a stored extraction.
        var targets = DiscoverBatchRecords(readyOnly: true)
            .Where(record => record.signature != source.PreparationSignature
                && (record.hasReadyReference
                    || record.metadata.selectedReferencePoint is not null
                    || record.metadata.referenceExtraction is not null))
            .ToArray();
        // The source row is checked only when it has reference data and either a live selection in
        // the scan or a stored extraction.
        bool checkSource = source.HasReferenceData
            && (scan.Selection is not null || source.ReferenceExtraction is not null);
        // For example, a checkable source plus 3 targets gives 4 expected checks, which is the
        // denominator shown in the summary.
        int expectedChecks = (checkSource ? 1 : 0) + targets.Length;
        if (expectedChecks == 0)
        {
            NotifyReferencePropagationChecks();
            return false;
        }
        // The version and the project are captured before the await and compared after it to
        // detect edits made during the pass.
        int projectVersion = _projectStateVersion;
        _referencePropagationCheckProject = projectForChecks;
        _referencePropagationCheckedAt = null;
        _referencePropagationCheckReportPath = "";
        _referencePropagationCheckHash = "";
        _referencePropagationCheckState = "running";
        _referencePropagationExpectedChecks = expectedChecks;
        // Notifying before the await lets the UI show the pass as in progress while the work runs.
        NotifyReferencePropagationChecks();
        try
        {
            // The source row is added first. When checkSource is true, checks[0] is therefore the
            // source row, which the relation diagnostic below relies on.
            var checks = await Task.Run(() =>
            {
                var results = new List<ReferencePropagationCheckRow>();
                if (checkSource)
                    results.Add(referencePropagationCheckForSource(source, scan));
                foreach (var target in targets)
                {
                    // Cancellation is checked between targets, so a cancel takes effect after the
                    // current target finishes.
                    ct.ThrowIfCancellationRequested();
                    // Every target is evaluated with the same fixed signal check, carrying
                    // KnownCorrect status, and the true flag.
                    results.Add(referencePropagationCheckForTarget(
                        target.metadata,
                        new ReferenceSignalCheck(ReferenceSignalStatus.KnownCorrect, "Directorio resuelto", "BASELINE"),
                        true));
                }
                return results;
            }, ct);
            // Catches a cancel that arrived after the last target but before the continuation
            // resumed.
            ct.ThrowIfCancellationRequested();
            // If the project was edited or replaced during the pass, the new results are discarded
            // without export. The state becomes "stale", and the summary shows this with the
            // in-progress wording.
            if (projectVersion != _projectStateVersion || !ReferenceEquals(projectForChecks, _project))
            {
                _referencePropagationCheckState = "stale";
                NotifyReferencePropagationChecks();
                return false;
            }
            // Rows are replaced only after the freshness check, so the visible table never mixes
            // rows from two passes.
            ReferencePropagationChecks.Clear();
            foreach (var check in checks) ReferencePropagationChecks.Add(check);
            _referencePropagationCheckedAt = DateTimeOffset.Now;
            exportReferencePropagationChecks(scan, source);
            _referencePropagationCheckState = "complete";
            // The path is read after the export, so an empty path here means the export recorded
            // no report.
            string reportMessage = string.IsNullOrEmpty(_referencePropagationCheckReportPath)
                ? ReferenceText.Pick("No se ha podido guardar el informe.", "The report could not be saved.")
                : ReferenceText.Pick("Informe guardado en ", "Report saved to ") + _referencePropagationCheckReportPath;
            // With a checked source, its row's diagnostics are appended. Without one, the text
            // says no observed relation was paired.
            var relationError = checkSource
                ? ReferenceText.Pick("Diagnóstico de relación no disponible.", "Relation diagnostic unavailable.")
                    + " " + checks[0].Diagnostics
                : ReferenceText.Pick("Diagnóstico de relación no aplicable: la referencia de origen no pareó una relación observada.", "Relation diagnostic not applicable: the source reference did not pair an observed relation.");
            // For example, with 4 rows and 4 expected checks, the English text reads "Reference
            // check complete: 4/4 targets assessed." followed by the relation text and the report
            // message.
            StatusText = ReferenceText.Pick("Comprobación de referencias terminada: ", "Reference check complete: ")
                     + ReferencePropagationChecks.Count + "/" + expectedChecks
                     + ReferenceText.Pick(" referencias evaluadas en destinos finales. " + relationError, " targets assessed. " + relationError)
                     + " " + reportMessage;
            AddAuditFeed(ReferenceText.Pick("Comprobación de referencias", "Reference check"), ReferencePropagationCheckSummary);
            return !string.IsNullOrEmpty(_referencePropagationCheckReportPath);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is thrown before the rows are replaced, so the rows here are still those
            // of an earlier completed pass. They are re-exported only if the project version has not
            // changed since this pass started.
            if (ReferencePropagationChecks.Count > 0 && projectVersion == _projectStateVersion)
            {
                // The earlier rows get a fresh timestamp and are exported again before the state
                // is marked cancelled.
                _referencePropagationCheckedAt = DateTimeOffset.Now;
                exportReferencePropagationChecks(scan, source);
            }
            _referencePropagationCheckState = "cancelled";
            NotifyReferencePropagationChecks();
            // A bare throw rethrows the cancellation with its original stack, after the UI has
            // been notified.
            throw;
        }
        catch (Exception exception)
        {
            // A well-formed global gate must not turn an unexpected calculation or I/O defect into a
            // table row of damaged input. Failure to record the evidence invalidates only this check.
            if (ReferencePropagationChecks.Count > 0 && projectVersion == _projectStateVersion)
            {
                _referencePropagationCheckedAt = DateTimeOffset.Now;
                exportReferencePropagationChecks(scan, source);
            }
            _referencePropagationCheckState = "unavailable";
            // Unlike cancellation, a failure is turned into status text and a false result rather
            // than propagated.
            StatusText = busyFailureStatus(ReferenceText.Pick("Comprobación de referencias no disponible", "Reference check unavailable"), exception, "ReferencePropagationCheck");
            NotifyReferencePropagationChecks();
            return false;
        }
    }

    /// <summary>
    /// Throws if an extraction was requested and the preflight window guard did not pass. Because
    /// the test is "!= true", both false and null count as not passing. A request without an
    /// extraction never throws here.
    /// </summary>
    private void CheckFreshReferenceDestination(
        ReferenceScan scan, ReferenceSelection requested, double radius)
    {
        var preflight = ReferenceSignalPreflight.Assess(
            scan, requested, radius, Settings, true);
        // A defaulted or peak-wide intent must agree with this ramp's actual extraction.
        // An explicit point can be intentionally narrower, so the window comparison
        // alone remains the safety test in that case.
        if (requested.Extraction is not null && preflight.WindowGuardPassed != true)
            throw new InvalidOperationException(
                ReferenceText.Pick("La extracción solicitada no supera la comprobación de esta rampa: ", "The requested extraction does not pass this ramp's check: ")
                + preflight.Code + "; " + preflight.WindowGuardMessage + "\n" + preflight.Details);
    }

    /// <summary>
    /// Returns the cached coverage only while it still describes the current sample object, data
    /// root (compared with SameResin), process number and expression (ordinal string equality). Any
    /// such edit hides the coverage without recomputing it.
    /// </summary>
    private AcquiredRampCoverage? CurrentAcquiredRampCoverage
    {
        get
        {
            var value = _acquiredRampCoverage;
            if (value is null ||
                !ReferenceEquals(value.Sample, _project.Sample) || !SameResin(value.Root, DataRoot) ||
                value.Process != ProcessNumber || value.Expression != ExperimentExpression)
                return null;
            return value;
        }
    }

    /// <summary>
    /// For example, 5 selected acquisitions inside an unambiguous 12-acquisition block gives true;
    /// selecting all 12 gives false.
    /// </summary>
    public bool HasLargerAcquiredRamp
    {
        get
        {
            var value = CurrentAcquiredRampCoverage;
            return value is not null && !value.Ambiguous && value.FullNumbers.Length > value.SelectedCount;
        }
    }

    public string RampAcquisitionCoverageNotice
    {
        get
        {
            var value = CurrentAcquiredRampCoverage;
            if (value is null) return "";
            // Only the exact language code "es" selects the Spanish text; any other language gets
            // English.
            bool es = UiText.Language == "es";
            if (value.Ambiguous) return es
                ? "La detección automática del bloque es ambigua; revise el rango explícito. No se elimina un fragmento por el orden de los gradientes."
                : "Automatic block detection is ambiguous; review the explicit range. Gradient order does not justify removing an interior fragment.";
            if (value.FullNumbers.Length <= value.SelectedCount) return "";
            // The index is non-empty here, because the check above has already returned unless
            // FullNumbers.Length exceeds SelectedCount, which is at least 0.
            var range = $"{value.FullNumbers[0]}:{value.FullNumbers[^1]}";
            // For example, with expression "3:7", 5 selected and block numbers 1 to 12, this
            // reports 5 acquisitions from a 1:12 block of 12. The range uses the first and last
            // numbers in block order, not their minimum and maximum.
            return es
                ? $"Rango del editor {value.Expression}: {value.SelectedCount} adquisiciones de un bloque compatible {range} de {value.FullNumbers.Length}. Los resultados guardados conservan su rango real. Ampliar exige revisar las selecciones y calcular una revisión nueva; no añade observaciones a un resultado antiguo."
                : $"Editor range {value.Expression}: {value.SelectedCount} acquisitions from a compatible {range} block of {value.FullNumbers.Length}. Saved results retain their actual range. Expansion requires reviewing selections and calculating a new revision; it does not add observations to an old result.";
        }
    }

    /// <summary>
    /// Recomputes the cached coverage for a sample from the given discovered acquisitions. The
    /// cache is cleared first, so any exception other than the ambiguity one leaves no coverage.
    /// </summary>
    private void UpdateRampAcquisitionCoverage(SampleConfiguration sample, IReadOnlyList<NumericExperimentInfo> all)
    {
        _acquiredRampCoverage = null;
        try
        {
            var selected = PelbeTor.Core.ExperimentExpression.Parse(sample.ExperimentExpression);
            // Picks the first ramp that contains every selected number. An empty selection matches
            // the first ramp, because All over an empty sequence is true.
            var compatible = RampDetector.Split(all)
                .FirstOrDefault(r => selected.All(n => r.Any(e => e.Number == n)));
            // Only a complete ramp is cached; an incomplete compatible ramp leaves the coverage
            // null.
            if (compatible is not null && RampDetector.IsComplete(compatible))
                _acquiredRampCoverage = new AcquiredRampCoverage(
                    sample, sample.DataRoot, sample.ProcessNumber, sample.ExperimentExpression,
                    selected.Length, compatible.Select(e => e.Number).ToArray(),
                    compatible.OrderBy(e => Math.Abs(e.GradientPercent!.Value)).ThenBy(e => e.Number).First().Number, false);
        }
        catch (AmbiguousAcquisitionTrainException)
        {
            // The ambiguous marker has no numbers, so HasLargerAcquiredRamp is false and the
            // notice shows the ambiguity text instead.
            _acquiredRampCoverage = new AcquiredRampCoverage(
                sample, sample.DataRoot, sample.ProcessNumber, sample.ExperimentExpression, 0,
                Array.Empty<int>(), 0, true);
        }
        // Runs whether coverage was set, cleared or marked ambiguous, so the bound properties
        // always follow the cache.
        NotifyAcquiredRampCoverage();
    }

    private void NotifyAcquiredRampCoverage()
    {
        OnPropertyChanged(nameof(RampAcquisitionCoverageNotice));
        OnPropertyChanged(nameof(HasLargerAcquiredRamp));
        // The command is created lazily, so this does nothing until the command has been read
        // once.
        _useFullAcquiredRampCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The guards are checked again inside the body because CanExecute may be stale when the
    /// command fires.
    /// </summary>
    public AsyncRelayCommand UseFullAcquiredRampCommand => _useFullAcquiredRampCommand ??= new(
        async _ =>
        {
            if (IsBusy || CurrentAcquiredRampCoverage is not { } value || !HasLargerAcquiredRamp) return;
            bool es = UiText.Language == "es";
            var range = $"{value.FullNumbers[0]}:{value.FullNumbers[^1]}";
            if (MessageBox.Show(es
                ? $"Cambiar sólo el rango de entrada de {value.Expression} ({value.SelectedCount}) a {range} ({value.FullNumbers.Length} adquisiciones). Los resultados anteriores no cambian. Revise preparación, señales y referencias antes de calcular una revisión nueva. ¿Continuar?"
                : $"Change only the input range from {value.Expression} ({value.SelectedCount}) to {range} ({value.FullNumbers.Length} acquisitions). Previous results are unchanged. Review preparation, signals and references before calculating a new revision. Continue?",
                es ? "Revisar bloque adquirido completo" : "Review full acquired block",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                // After this assignment the expression no longer matches the cached coverage, so
                // CurrentAcquiredRampCoverage returns null. The local value captured above is what
                // keeps the preview experiment available on the next line.
                ExperimentExpression = range;
                _project.Sample.PreviewExperiment = value.PreviewExperiment;
                SelectedBatchSample?.RefreshPreparation();
                NotifyRampContext();
                MarkRecoveryDirty();
                // Rediscovery runs with the widened range; an exception from it or from the steps
                // above is shown as an error and is not rethrown.
                await DiscoverExperimentsAsync();
            }
            catch (Exception exception)
            {
                ShowError(es ? "No se pudo revisar el rango" : "Could not review acquisition range", exception);
            }
        },
        _ => !IsBusy && HasLargerAcquiredRamp);

    public string[] SelectionScopes => new[]
    {
        UiText.T("Solo esta rampa"),
        UiText.T("Todas las rampas de esta resina"),
        UiText.T("Todas las rampas del lote")
    };
    public int SelectionScopeIndex
    {
        get => _selectionScopeIndex;
        // The index is clamped into the Ramp to Study range. It is ignored while busy, and
        // NotifyRampContext runs only when the value actually changes.
        set { var val = Math.Clamp(value, ReferenceReviewScope.Ramp, ReferenceReviewScope.Study); if (!IsBusy && SetProperty(ref _selectionScopeIndex, val)) NotifyRampContext(); }
    }
    public RelayCommand MarkRampsCommand { get; private set; } = null!;
    public AsyncRelayCommand NavigateRampCommand { get; private set; } = null!;
    public AsyncRelayCommand RefreshRampCommand { get; private set; } = null!;
    public RelayCommand ConfirmSelectionsCommand { get; private set; } = null!;

    /// <summary>
    /// Falls back to the sample name and expression when no batch sample is selected.
    /// </summary>
    public string RampIdentity => SelectedBatchSample?.Display ?? SampleName + " · exp. " + ExperimentExpression;
    public string RampConditions =>
        SelectedBatchSample is null
            ? UiText.T("Importe una resina o un lote para detectar sus rampas por d20 y gradiente.")
            : UiText.F($"Gradientes: {SelectedBatchSample.GradientDisplay} · {Experiments.Count} espectros en esta rampa · {Path.GetFileName(Path.TrimEndingDirectorySeparator(DataRoot))}");
    /// <summary>
    /// Marked ramps with a blank root are left out. The rest are counted by distinct data root,
    /// compared case-insensitively after trimming trailing separators, so "C:\R1\" and "c:\r1"
    /// count as one resin.
    /// </summary>
    public string BatchSelectionSummary =>
        UiText.F($"Cálculo: {BatchSamples.Count(s => s.Enabled)}/{BatchSamples.Count} rampas marcadas · ") +
        UiText.F($"{BatchSamples.Where(s => s.Enabled && !string.IsNullOrWhiteSpace(s.DataRoot)).Select(s => s.DataRoot.TrimEnd('\\', '/')).Distinct(StringComparer.OrdinalIgnoreCase).Count()} resinas");
    public string SelectionScopeHint =>
        UiText.F($"Añadir o propagar → {SelectionTargets().Length} rampa(s). ") + ReferenceText.Pick(
            "Se añaden las selecciones que faltan; los puntos y referencias ya comprobados de cada destino se conservan. No se copian pesadas. Para sustituir un punto existente, revíselo en su rampa.",
            "Only missing selections are added; each destination retains its existing points and verified references. Masses are not copied. Review an existing point in its own ramp to replace it.");
    public string RunBatchLabel => UiText.F($"Calcular lote marcado ({BatchSamples.Count(s => s.Enabled)})");
    public string RunResinLabel => UiText.F($"Calcular marcadas de esta resina ({BatchSamples.Count(s => s.Enabled && SameResin(s.DataRoot, DataRoot))})");

    /// <summary>
    /// Two blank paths never match. Both paths are resolved to full form, so relative paths depend
    /// on the current directory. A path rejected by GetFullPath with ArgumentException or
    /// NotSupportedException gives false rather than an exception.
    /// </summary>
    private static bool SameResin(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try { return Path.GetFullPath(a).TrimEnd('\\', '/').Equals(Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
        catch (ArgumentException) { return false; }
        catch (NotSupportedException) { return false; }
    }

    /// <summary>
    /// A wider scope applies only when the batch is not empty: Study takes every batch sample, and
    /// the resin scope takes those whose root matches the current one. Otherwise the result is the
    /// selected sample alone, or an empty array when none is selected.
    /// </summary>
    private BatchSample[] SelectionTargets() =>
        SelectionScopeIndex != ReferenceReviewScope.Ramp && BatchSamples.Count != 0
            ? BatchSamples.Where(s => SelectionScopeIndex == ReferenceReviewScope.Study || SameResin(s.DataRoot, DataRoot)).ToArray()
            : (SelectedBatchSample is null ? Array.Empty<BatchSample>() : new[] { SelectedBatchSample });

    /// <summary>
    /// Must run before the command properties are used, since they start as null. Samples are
    /// hooked for edits only through RampCollectionChanged, so only samples added after the
    /// subscription at the end get the edit handler.
    /// </summary>
    private void InitializeRampCommands()
    {
        RefreshRampCommand = new(_ => DiscoverExperimentsAsync(), _ => !IsBusy);
        MarkRampsCommand = new(mode =>
        {
            if (IsBusy) return;
            // "all" marks every ramp, "resin" marks only those sharing the current root, and any
            // other mode, including null, unmarks every ramp.
            foreach (var sample in BatchSamples) sample.Enabled = mode?.ToString() switch
            {
                "all" => true,
                "resin" => SameResin(sample.DataRoot, DataRoot),
                _ => false
            };
            AddAuditFeed("Rampas marcadas", BatchSelectionSummary);
        }, _ => !IsBusy);
        NavigateRampCommand = new(async direction =>
        {
            // With no selected sample, IndexOf gives -1, so "next" moves to index 0 and "previous"
            // gives -2, which the range check ignores.
            int index = BatchSamples.IndexOf(SelectedBatchSample!) + (direction?.ToString() == "previous" ? -1 : 1);
            if (index >= 0 && index < BatchSamples.Count) await ActivateSampleAsync(BatchSamples[index]);
        }, _ => !IsBusy && BatchSamples.Count > 0);
        // Enabled only when at least one peak is enabled. Confirming clears the sample's mapping
        // error after syncing the collections.
        ConfirmSelectionsCommand = new(_ =>
        {
            SyncProjectCollections();
            _project.Sample.SelectionMappingError = string.Empty;
            if (SelectedBatchSample is not null) SelectedBatchSample.Status = "Asignación revisada manualmente";
            AddAuditFeed("Revisión de señales", RampIdentity);
            NotifyRampContext();
        }, _ => !IsBusy && Peaks.Any(p => p.Enabled));
        BatchSamples.CollectionChanged += RampCollectionChanged;
    }

    /// <summary>
    /// Moves the edit handler from removed samples to added ones, then refreshes the ramp context
    /// once for the whole change.
    /// </summary>
    private void RampCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null) foreach (BatchSample sample in e.OldItems) sample.PropertyChanged -= RampEdited;
        if (e.NewItems is not null) foreach (BatchSample sample in e.NewItems) sample.PropertyChanged += RampEdited;
        NotifyRampContext();
    }

    private void RampEdited(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to the Enabled or Name property refresh the context; other sample property
        // changes are ignored here.
        if (e.PropertyName is nameof(BatchSample.Enabled) or nameof(BatchSample.Name))
            NotifyRampContext();
    }

    /// <summary>
    /// The shared refresh point: coverage, review items, check state, notices, labels and command
    /// states, in that order.
    /// </summary>
    private void NotifyRampContext()
    {
        NotifyAcquiredRampCoverage();
        RefreshCalculationReviewItems();
        NotifyReferencePropagationChecks();
        // The source/destination names, identities and transfer condition become
        // stale as soon as the ordered source marking changes. The evidence itself
        // is not generated here: a global pass must stream the saved source signals
        // and compare them in a background task instead of an interactive edit.
        OnPropertyChanged(nameof(ReferenceCalibrationNotice));
        OnPropertyChanged(nameof(ReferenceFactorTransferNotice));
        NotifyTemperatureContext();
        foreach (var name in new[] { nameof(RampIdentity), nameof(RampConditions), nameof(BatchSelectionSummary), nameof(SelectionScopeHint), nameof(RunBatchLabel), nameof(RunResinLabel), nameof(PreparationIdentity) })
            OnPropertyChanged(name);
        SelectedBatchSample?.RefreshPreparation();
        NavigateRampCommand?.RaiseCanExecuteChanged();
        ConfirmSelectionsCommand?.RaiseCanExecuteChanged();
        ConfirmAllPreparationsCommand?.RaiseCanExecuteChanged();
        // Moving to another ramp by any route makes a retained result stale before export.
        if (!IsBusy) SynchronizeEditedRampResultContext(false);
    }

    private void ClearSpectrumCursor()
    {
        CursorIndex = 0;
        OnPropertyChanged(nameof(CursorLabel));
    }

    private async Task HydrateRampDescriptionsAsync()
    {
        // Samples are grouped by data root and process number, so each group is discovered only
        // once, off the UI thread. Groups are processed one after another.
        foreach (var group in BatchSamples.GroupBy(s => (s.DataRoot, s.Configuration.ProcessNumber)))
        {
            try
            {
                var all = await Task.Run(() => _spectrumService.Discover(group.Key.DataRoot, group.Key.ProcessNumber, DetectionProfiles()));
                foreach (var sample in group)
                {
                    try
                    {
                        // A failure for one sample marks only that sample; the other samples in
                        // the group are still described.
                        RampDetector.Describe(sample.Configuration, all);
                        sample.RefreshPreparation();
                    }
                    catch (Exception exception) { sample.Status = "Revisar rango: " + exception.Message; }
                }
            }
            catch (Exception exception)
            {
                // A discovery failure marks every sample in the group, and the loop moves on to
                // the next group.
                foreach (var sample in group) sample.Status = "Datos no disponibles: " + exception.Message;
            }
        }
        // Runs once after all groups, whatever failed.
        NotifyRampContext();
    }

    private void ClearSpectrum()
    {
        // Dropping the spectrum, resetting the cursor and raising SpectrumUpdated together keep
        // bound views from drawing the old data.
        _spectrum = null;
        ClearSpectrumCursor();
        OnPropertyChanged(nameof(SpectrumPpm));
        OnPropertyChanged(nameof(SpectrumIntensity));
        SpectrumUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Prevents a cached spectrum preview from satisfying a changed d20/routine request.</summary>
    private void InvalidateRampPreview()
    {
        // Zeroing the ramp fields and nulling the d20 and gradient values forces them to be
        // described again before reuse.
        _project.Sample.RampNumber = _project.Sample.RampCount = 0;
        _project.Sample.D20Milliseconds = _project.Sample.MinimumGradientPercent = _project.Sample.MaximumGradientPercent = null;
        // The mapping error is set only when peaks or references already exist; an empty selection
        // needs no warning.
        if (Peaks.Count > 0 || References.Count > 0)
            _project.Sample.SelectionMappingError = "Se ha cambiado el origen, rango o procesado. Actualice el espectro y revise las señales antes de confirmar su asignación.";
        SelectedExperiment = null;
        Experiments.Clear();
        ClearSpectrum();
        // Ends in NotifyRampContext, so labels and the coverage notice reflect the cleared
        // preview.
        NotifyRampContext();
    }
}
