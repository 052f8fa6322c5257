using System.Data;
using System.Globalization;
using System.IO;
using System.Windows;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

// Members the first-commit view-model files call but no file declared. Where the same thing stood
// under another name it is reached through that name; the rest is written here from its callers.
public sealed partial class MainViewModel
{
    /// <summary>Tables are shown as read-only views: one text column per CSV column, rows in file order.</summary>
    private static DataView ToDataView(CsvTable table, string? title = null)
    {
        var data = new DataTable(title ?? "");
        foreach (var column in table.Columns) data.Columns.Add(column, typeof(string));
        // A cell the row does not hold stays empty rather than being filled with a guessed value.
        foreach (var row in table.Rows) data.Rows.Add(table.Columns.Select(c => (object)(row.GetValueOrDefault(c) ?? "")).ToArray());
        return data.DefaultView;
    }

    /// <summary>The view model already reports to the user through MessageBox (see recovery); failures use the same path.</summary>
    private static Task AlertAsync(string message)
    {
        MessageBox.Show(message, UiText.L("Aviso", "Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
        return Task.CompletedTask;
    }

    private static string T(string es, string en) => UiText.L(es, en);

    private static string SharedText(string es, string en) => UiText.L(es, en);

    /// <summary>The saved mono-exponential criterion text is the one MonoexponentialSummaryText writes for that scope.</summary>
    private static string ResultScopeSavedMonoCriterion(SavedMonoexponentialView? view, bool selected)
        => new MonoexponentialSummaryText().Describe(view!, selected);

    /// <summary>The assistant's convection summary kept by AcceptConvectionDiagnostic.</summary>
    public string? ConvectionDiagnostic => _flowSummary;

    /// <summary>The reference assistant accepts a suggestion through the same path as "use this peak as reference".</summary>
    public Task AcceptReferenceSuggestionAsync(ReferenceScan scan, ReferenceSelection reference) => UsePeakAsReferenceAsync(reference, scan);

    /// <summary>The component viewer commits through the same reload that membership and calibration changes use.</summary>
    public Task ReloadComponentResultsAsync(ComponentRevisionUpdate? update) => FinishCalibrationMutationAsync(update);

    /// <summary>
    /// The "state version" a background pass compares before publishing its rows: the recovery
    /// revision moves when the project or ramp is replaced, the dirty epoch on every edit; both only
    /// grow, so their sum changes whenever either does.
    /// </summary>
    private int _projectStateVersion => unchecked((int)(_recoveryRevision + _recoveryDirtyEpoch));

    /// <summary>Acquisitions of the profile's own experiment list that the data folder actually holds.</summary>
    private static IReadOnlyList<NumericExperimentInfo> expressionProfileExperiments(string expression, IReadOnlyList<NumericExperimentInfo> all)
    {
        var wanted = PelbeTor.Core.ExperimentExpression.Parse(expression).ToHashSet();
        return all.Where(e => wanted.Contains(e.Number)).OrderBy(e => e.Number).ToArray();
    }

    /// <summary>
    /// The not-found behavior a profile that leaves it empty falls back to: "stop" (fail closed, the
    /// ramp is not calculated without its reference), or "duplicate-bands-shape" when that feature
    /// is active (the reference is sought again with the shape of duplicated bands).
    /// </summary>
    private static string? originalReferenceNotFoundBehavior(CalibrationProfile profile, bool duplicateBandsShape)
        => duplicateBandsShape ? "duplicate-bands-shape" : "stop";

    /// <summary>Optional behaviours are switched on by name in the user's preferences; none is on by default.</summary>
    private bool active(string feature) => _preferences.Features.Contains(feature, StringComparer.Ordinal);

    /// <summary>
    /// A profile's ramps were described again (d20 and gradient bounds rewritten by RampDetector):
    /// republish the ramp context, mark the recovery state dirty and refresh the notice. d20 itself is kept.
    /// </summary>
    private void ResetD20()
    {
        NotifyRampContext();
        MarkRecoveryDirty();
        RefreshScientificConfigurationNotice();
    }

    /// <summary>The open ramp recognised afresh from disk (a clone, so the scan never edits the sample).</summary>
    private ReferenceScan? _referenceScan
        => InternalReferenceRecognition.Scan(AnalysisRunner.Clone(_project.Sample), DetectionProfiles(), Settings.CustomCalibration);

    /// <summary>The batch row a propagation target comes from, with the reference point or window it holds.</summary>
    private sealed record BatchRecordMetadata(BatchSample sample, ReferenceSelection? selectedReferencePoint, ReferenceExtractionSpec? referenceExtraction);

    /// <summary>
    /// One record per batch row: its preparation signature, whether it holds an enabled reference whose
    /// review no longer asks for one, and its primary (else first) enabled reference with the extraction
    /// window it uses. readyOnly keeps the rows already calculated.
    /// </summary>
    private IEnumerable<(string signature, bool hasReadyReference, BatchRecordMetadata metadata)> DiscoverBatchRecords(bool readyOnly)
    {
        foreach (var sample in BatchSamples.ToArray())
        {
            var configuration = sample.Configuration;
            if (readyOnly && configuration.PreparationState != "Calculado") continue;
            var enabled = configuration.References.Where(r => r.Enabled).ToArray();
            var reference = enabled.FirstOrDefault(r => r.IsPrimary) ?? enabled.FirstOrDefault();
            yield return (configuration.PreparationSignature ?? "",
                enabled.Any(r => r.Review is { RequiresReview: false }),
                new BatchRecordMetadata(sample, reference, configuration.ReferenceExtraction ?? reference?.Extraction));
        }
    }

    /// <summary>
    /// The source row judges the point the ramp already holds (the scan's selection, primary first)
    /// with the same preflight the newer pass uses, so a source passes only after its review validates.
    /// </summary>
    private ReferencePropagationCheckRow referencePropagationCheckForSource(SampleConfiguration source, ReferenceScan scan)
    {
        var selection = scan.Selection ?? throw new InvalidOperationException(ReferenceText.Pick(
            "La rampa de origen no conserva un punto de referencia que comprobar.", "The source ramp holds no reference point to check."));
        return new ReferencePropagationCheckRow
        {
            TargetId = SelectedBatchSample?.Id, Identity = RampIdentity, ReferenceLabel = selection.Label,
            Check = ReferenceSignalPreflight.Assess(scan, selection, PeakSearchRadiusPpm, Settings, true),
            RequiresPointReview = source.SelectionMappingError.Length > 0,
            InputHashes = scan.Inputs.ToArray(), SampleSnapshotSha256 = ScientificReliability.Hash(source)
        };
    }

    /// <summary>
    /// A target row scans the target ramp and judges its reference point (else a point at its extraction
    /// window's centre) with the same preflight as the source. A scan that fails keeps a visible
    /// "scan_failed" row built on the resolved directory, with presence unstated, as the older pass does.
    /// </summary>
    private ReferencePropagationCheckRow referencePropagationCheckForTarget(BatchRecordMetadata metadata, ReferenceSignalCheck directory, bool target)
    {
        var configuration = metadata.sample.Configuration;
        var extraction = metadata.referenceExtraction;
        var selection = metadata.selectedReferencePoint ?? new ReferenceSelection
        {
            Label = "δ " + extraction!.CenterPpm.ToString("0.0000", CultureInfo.InvariantCulture) + " ppm",
            Ppm = extraction.CenterPpm, Enabled = true, Extraction = extraction
        };
        ReferenceSignalCheck check;
        ReferenceInputHash[] inputs = [];
        try
        {
            var scan = InternalReferenceRecognition.Scan(AnalysisRunner.Clone(configuration), DetectionProfiles(), Settings.CustomCalibration);
            check = ReferenceSignalPreflight.Assess(scan, selection, PeakSearchRadiusPpm, Settings, !target);
            inputs = scan.Inputs.ToArray();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            check = directory with { Code = "scan_failed", IsSource = !target, SignalPresent = null, Details = error.Message };
        }
        return new ReferencePropagationCheckRow
        {
            TargetId = metadata.sample.Id, Identity = metadata.sample.Display, ReferenceLabel = selection.Label, Check = check,
            RequiresPointReview = configuration.SelectionMappingError.Length > 0,
            InputHashes = inputs, SampleSnapshotSha256 = ScientificReliability.Hash(configuration)
        };
    }

    /// <summary>
    /// Writes the shown rows as a hashed report (check.json and its .sha256.json beside it). The report
    /// is evidence of the pass, not part of it: a write failure leaves path and hash empty, which the
    /// caller reports as "not saved", rather than replacing the pass's own outcome.
    /// </summary>
    private void exportReferencePropagationChecks(ReferenceScan scan, SampleConfiguration source)
    {
        _referencePropagationCheckReportPath = ""; _referencePropagationCheckHash = "";
        try
        {
            var runRoot = Path.Combine(Settings.OutputRoot, "ReferenceChecks",
                DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N"));
            var reportPath = Path.Combine(runRoot, "check.json");
            var report = new
            {
                schemaVersion = "reference-propagation-check.v1", checkedAt = _referencePropagationCheckedAt,
                checkCount = ReferencePropagationChecks.Count, expectedCheckCount = _referencePropagationExpectedChecks,
                application = "ResinDrareDex", localOnly = true, remoteUploadPerformed = false, propagated = false,
                applicationVersion = typeof(MainViewModel).Assembly.GetName().Version?.ToString(),
                settingsSha256 = ScientificReliability.Hash(Settings), sourceSha256 = ScientificReliability.Hash(source),
                sourceInputHashes = scan.Inputs,
                checks = ReferencePropagationChecks.Select(row => new { row.TargetId, row.Identity, row.ReferenceLabel, row.RequiresPointReview, row.SampleSnapshotSha256, row.InputHashes, row.Check }).ToArray()
            };
            // WriteJsonAndHashAsync does not resume on the caller's context, so waiting here cannot deadlock the UI thread.
            var hash = TraceabilityService.WriteJsonAndHashAsync(reportPath, report).GetAwaiter().GetResult();
            TraceabilityService.WriteJsonAndHashAsync(Path.Combine(runRoot, "check.sha256.json"), new { file = "check.json", sha256 = hash }).GetAwaiter().GetResult();
            _referencePropagationCheckReportPath = reportPath; _referencePropagationCheckHash = hash;
            AddAuditFeed("reference.propagation.preflight", reportPath + "; SHA256=" + hash);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { StatusDetail = error.Message; }
    }

    /// <summary>Status line after a failed background operation: what failed and why, in the active language.</summary>
    private static string busyFailureStatus(string title, Exception exception, string operation)
        => title + " (" + operation + "): " + exception.Message;

    private Task ExecuteAnalysesAsync(bool includeSample, bool promoteToResin = false) => throw new NotImplementedException();

    private static BatchReportEntry? TransformData(CsvTable transformed) => throw new NotImplementedException();

    private static CsvTable EmptyData() => new([], []);

    /// <summary>Same acquisition: same data folder, same experiment numbers and same processing number.</summary>
    private static bool SameSampleExperiment(SampleConfiguration a, SampleConfiguration b)
        => ReferenceEquals(a, b)
           || SameResin(a.DataRoot, b.DataRoot) && a.ProcessNumber == b.ProcessNumber
              && PelbeTor.Core.ExperimentExpression.Parse(a.ExperimentExpression).SequenceEqual(PelbeTor.Core.ExperimentExpression.Parse(b.ExperimentExpression));

    /// <summary>The ramp as the quality audit compares it: its acquisition, and its enabled standards (primary first) as the spectrum names them.</summary>
    private static QualitySelection SelectionForSample(SampleConfiguration sample)
        => new(sample.DataRoot, sample.ExperimentExpression, sample.ProcessNumber,
            string.Join("; ", sample.References.Where(r => r.Enabled).OrderByDescending(r => r.IsPrimary).Select(r => r.SpectrumName)));

    private sealed record PreparedSignal(double[] BSi, double[] Intensity);

    private static PreparedSignal PrepareSignal(object extracted, int index) => throw new NotImplementedException();

    private static object[] ExtractForRead(object thread, PeakSelection peak, AnalysisSettings settings, TraceabilityService trace, IReadOnlyList<int> experiments) => throw new NotImplementedException();

    /// <summary>Retains a first family ppm–M revision read from the shown map, under the selected molecular calibration.</summary>
    public Task SaveVerifiedFamilyMapCalibrationAsync(DosyMapResult map, long generation, string? sourceHash, string context, string verifiedSolvent, CancellationToken ct)
        => RetainFamilyMapRevisionAsync(FamilyMapRevisionFromMap(map, generation, sourceHash, verifiedSolvent, Settings.MolecularCalibration, null), context, ct);

    /// <summary>Retains a revision that follows <paramref name="revision"/> in its own family, read again from the shown map.</summary>
    public Task EditVerifiedFamilyMapCalibrationAsync(DosyMapResult map, long generation, string? sourceHash, string context, string verifiedSolvent, FamilyMapCalibrationRevision revision, CancellationToken ct)
        => RetainFamilyMapRevisionAsync(FamilyMapRevisionFromMap(map, generation, sourceHash, verifiedSolvent, revision.Family, revision.RevisionId), context, ct);

    /// <summary>
    /// One point per modelled column: its ppm and the MwOSY mass (corrected D) at the column's largest
    /// weight. Excluded and reference columns, columns a screened map did not route as continuous, and
    /// masses outside the calibration give no point. The revision hash is computed last, over the rest.
    /// </summary>
    private FamilyMapCalibrationRevision FamilyMapRevisionFromMap(DosyMapResult map, long generation, string? sourceHash, string verifiedSolvent, string family, Guid? previous)
    {
        ArgumentNullException.ThrowIfNull(map);
        string source = FamilyMapCalibration.SourceFingerprint(map);
        if (sourceHash is not null && !string.Equals(sourceHash, source, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(UiText.L("El mapa cambió desde que se abrió la calibración; vuelva a abrirla.", "The map changed since the calibration was opened; reopen it."));
        if (string.IsNullOrWhiteSpace(family))
            throw new InvalidOperationException(UiText.L("Seleccione primero una calibración molecular.", "Select a molecular calibration first."));
        string solvent = (string.IsNullOrWhiteSpace(verifiedSolvent) ? map.Calibration.GetValueOrDefault("Solvent", "") : verifiedSolvent).Trim();
        if (solvent.Length == 0)
            throw new InvalidOperationException(UiText.L("El mapa no tiene disolvente verificado; no se guarda la calibración.", "The map has no verified solvent; the calibration is not saved."));
        var mass = map.Axis("MwOSY", false, true);
        var points = new List<FamilyMapCalibrationPoint>();
        for (int j = 0; j < map.Ppm.Length; j++)
        {
            if (map.Excluded[j] || map.ReferenceRegions.Any(r => r.Contains(j)) || map.Attenuation is { } screen && screen.Columns[j].Route != "continuous") continue;
            var weights = map.ColumnWeights(j);
            if (!(weights.Max() > 0)) continue;
            double m = mass[Array.IndexOf(weights, weights.Max())];
            if (double.IsFinite(m) && m > 0) points.Add(new(map.Ppm[j], m));
        }
        if (points.Count == 0)
            throw new InvalidOperationException(UiText.L("Ninguna columna modelada del mapa da una masa finita; no hay nada que calibrar.", "No modelled column of the map gives a finite mass; there is nothing to calibrate."));
        var sample = map.Project.Sample;
        var revision = new FamilyMapCalibrationRevision
        {
            PreviousRevisionId = previous, Family = family, Points = points, SourceMapHash = source, Actor = Environment.UserName,
            Context = new()
            {
                Solvent = solvent, Nucleus = map.Calibration.GetValueOrDefault("ObservedNucleus") is { Length: > 0 } nucleus ? nucleus : "1H",
                DataRoot = sample.DataRoot, ExperimentExpression = sample.ExperimentExpression, ProcessNumber = sample.ProcessNumber,
            },
            // Only the window knows which map generation it showed, so the reason records it for review.
            Reason = $"DOSY map {map.Folder} · generation {generation}",
        };
        revision.RevisionSha256 = revision.ComputeSha256();
        return revision;
    }

    private sealed partial class MonoexponentialSummaryText
    {
        private static string Pick(string es, string en) => ReferenceText.Pick(es, en);

        /// <summary>Saved cells are written with the invariant decimal point; Spanish text shows a decimal comma.</summary>
        private static string FormatSpanish(string value) => value.Replace('.', ',');
    }
}
