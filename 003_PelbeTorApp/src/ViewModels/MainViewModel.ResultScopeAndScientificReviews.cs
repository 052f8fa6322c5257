using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Every visible mean, range, sigma and count belongs to one explicit resin/ramp scope.</summary>
    private ResultScopeDisplay BuildResultScopeDisplay()
    {
        string L(string es, string en) => UiText.Language == "es" ? es : en;
        var global = ResinSummary.Create(_reportEntries);
        var current = _results is not null && _resultProject is not null && _resultRun is not null
            ? new BatchReportEntry(_resultProject, _resultRun, _results) : null;
        var ramp = current is null ? null : ResinSummary.Create(new[] { current }).Rows.SingleOrDefault();
        // Counts and cells are read from the summary rows: a missing row or cell counts as 0 / missing, never as a value.
        static int Int(IReadOnlyDictionary<string, string>? row, string column) => int.TryParse(row?.GetValueOrDefault(column), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
        static bool Missing(IReadOnlyDictionary<string, string>? row, string column) => row?.GetValueOrDefault(column) is not { } cell || string.IsNullOrWhiteSpace(cell) || cell.Trim() is "—" or "-" or "NaN";
        int Ext(string column) => global.Rows.Sum(row => Int(row, column));
        string Mean(string column) => Missing(ramp, column) ? "—" : ramp![column];
        int completed = _reportEntries.Count(e => e.Results is not null && e.Run.Status == "Completado");
        string globalDetail = _reportEntries.Count == 0
            ? L("No hay resultados cargados. Seleccione una ejecución guardada.", "No results are loaded. Select a saved run.")
            : L($"{completed}/{_reportEntries.Count} rampas completadas · {Ext("Señales")} señales incluidas · igual peso por señal.",
                $"{completed}/{_reportEntries.Count} completed ramps · {Ext("Señales")} included signals · equal weight per signal.");
        if (global.Rows.Count > 1)
        {
            globalDetail += L($" {global.Rows.Count} grupos separados por muestra, protocolo y condiciones; no se promedian entre sí.",
                $" {global.Rows.Count} groups kept separate by sample, protocol and conditions; they are not averaged together.");
        }
        globalDetail += " " + ResinSummaryPresentation.GroupingNote(UiText.Language)
            + ResultScopeExclusions(Ext("Señales independientes"), Ext("Señales bloqueadas por calidad"),
                Ext("Señales sin respuesta molecular"));
        int included = Int(ramp, "Señales");
        bool hasStatistics = ramp is not null
            && new[] { ResinSummary.DisplayColumns[1], ResinSummary.DisplayColumns[2] }.Any(c => !Missing(ramp, c));
        int retained = _results?.Attenuations.Rows.Count ?? 0;
        string retainedText = retained > 0
            ? L($" · {retained} adquisiciones guardadas", $" · {retained} retained acquisitions")
            : L(" · número de adquisiciones no documentado", " · acquisition count not recorded");
        string rampTitle = current is null
            ? L("Resultado mostrado · sin resultado compatible seleccionado", "Displayed result · no compatible result selected")
            : _results.Calibration.Columns.Contains("ConvectionState")
            ? L("Detalle de la revisión condicional · " + _resultProject.SampleName, "Conditional revision detail · " + _resultProject.SampleName)
            : _resultProject.ControlMolecularOrigin is not null
            ? L("Detalle del control medido · " + _resultProject.SampleName + " · exp. " + _resultProject.Sample.ExperimentExpression,
                "Measured-control detail · " + _resultProject.SampleName + " · exp. " + _resultProject.Sample.ExperimentExpression) + retainedText
            : L("Resultado mostrado · " + _resultProject.SampleName + " · exp. " + _resultProject.Sample.ExperimentExpression,
                "Displayed result · " + _resultProject.SampleName + " · exp. " + _resultProject.Sample.ExperimentExpression) + retainedText;
        string statisticsNote = current is null
            ? L("Las gráficas y la tabla inferior pertenecen a la ejecución seleccionada, no al resumen global.", "The plots and lower table belong to the selected run, not the global summary.")
            : included == 1
            ? L("Una señal incluida: se muestra su valor; no hay desviación típica entre señales.", "One included signal: its value is shown; there is no between-signal standard deviation.")
            : included == 0
            ? L("No hay momentos moleculares elegibles en esta ejecución. Los descriptores disponibles y el ajuste monoexponencial guardado se identifican por separado; no se sustituyen Mn o Mw.", "This run has no eligible molecular moments. Available descriptors and the saved mono-exponential fit are identified separately; neither replaces Mn or Mw.")
            : L($"Media ± desviación típica muestral de {included} señales incluidas en esta rampa, con igual peso por señal. ± no es incertidumbre ni intervalo de confianza.", $"Mean ± sample standard deviation of {included} included signals in this ramp, with equal weight per signal. ± is neither measurement uncertainty nor a confidence interval.");
        if (current is not null && current.Run.Status != "Completado")
        {
            statisticsNote = L("La ejecución no está completada; no contribuye a estas medias.",
                "The run is not completed; it does not contribute to these means.");
        }
        statisticsNote += ResultScopeExclusions(Int(ramp, "Señales independientes"),
            Int(ramp, "Señales bloqueadas por calidad"), Int(ramp, "Señales sin respuesta molecular"));
        if (current is not null)
        {
            try
            {
                foreach (var component in ComponentReportPresentation.Resin(new[] { current }).Where(c => !c.HasCompleteMoments))
                {
                    statisticsNote += "\n" + component.Signal + " / " + component.Component + ": "
                        + component.MissingMomentsReason(UiText.Language) + " "
                        + component.DomainCoverageText(UiText.Language);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
            {
                statisticsNote += L(" Diagnóstico opcional de componentes no verificable. Los valores guardados se conservan; revise los archivos y contratos originales.",
                    " Optional component diagnostics cannot be verified. Saved values are retained; review the original files and contracts.");
            }
        }
        if (hasStatistics && included == 0)
        {
            statisticsNote += L(" Cada descriptor usa sus valores finitos admisibles; son descriptores por respuesta, no propiedades de una población molecular identificada.",
                " Each descriptor uses its admissible finite values; these are response descriptors, not properties of an identified molecular population.");
        }
        if (current is not null && _results.Calibration.Columns.Contains("ConvectionState"))
        {
            statisticsNote += L(" Revisión condicional independiente; no es el promedio de las rampas originales.",
                " Separate conditional revision; this is not the mean of the original ramps.");
        }

        string[] criteria = global.Rows.Where(row => Int(row, "Señales") > 0)
            .Select(row => row.GetValueOrDefault("Criterio σ", "Umbral no documentado"))
            .Distinct(StringComparer.Ordinal).ToArray();
        string criterion = criteria.Length == 0 ? L("sin datos", "no data")
            : criteria.Length == 1 ? ResultScopeSigmaCriterion(criteria[0])
            : L("criterios por grupo", "criteria per group");
        // The dimensionless σ_log10 column is an empirical per-signal descriptor, not the
        // between-signal spread encoded as «mean ± SD». Say so where the σ column is shown.
        string descriptorNote = L("σ log₁₀ es un descriptor empírico por señal, no la desviación típica entre señales de «media ± DE».",
            "σ log₁₀ is an empirical per-signal descriptor, not the between-signal standard deviation in «mean ± SD».");
        string globalSigma = L("σ de la tabla global: " + criterion + ". ", "Global-table σ: " + criterion + ". ") + descriptorNote;
        if (criteria.Length > 1 || criteria.Any(c => c.StartsWith("Métodos distintos", StringComparison.Ordinal)))
        {
            globalSigma += L(" Los métodos/umbrales distintos no se combinan dentro de una fila. Los criterios por grupo se conservan en el informe y la exportación.",
                " Different methods/thresholds are not combined within a row. Per-group criteria are retained in the report and export.");
        }
        if (criteria.Any(c => c == "Umbral no documentado"))
        {
            globalSigma += L(" El umbral desconocido se conserva desconocido; no se supone 1 %.",
                " An unknown threshold remains unknown; 1% is not assumed.");
        }
        string rampCriterion = ramp is null ? L("sin datos", "no data")
            : ResultScopeSigmaCriterion(ramp.GetValueOrDefault("Criterio σ", "Umbral no documentado"));
        string rampSigma = L("σ principal de esta rampa: " + rampCriterion + ". La columna «σ sin filtrar (Da)» del detalle usa el soporte sin umbral; por ello puede diferir de la σ de la tabla global. ",
            "This ramp's main σ: " + rampCriterion + ". The detail column «Unfiltered σ (Da)» uses support without a threshold, so it can differ from global-table σ. ") + descriptorNote;
        var savedMono = BuildSavedMonoScope(_reportEntries, current);
        return new ResultScopeDisplay
        {
            GlobalTitle = L("Resumen global · por resina", "Global summary · per resin"), GlobalDetail = globalDetail, RampTitle = rampTitle,
            MeanMw = Mean(ResinSummary.DisplayColumns[3]), MeanD = Mean(ResinSummary.DisplayColumns[1]), MeanRh = Mean(ResinSummary.DisplayColumns[2]),
            StatisticsNote = statisticsNote, SigmaHeader = ResultScopeCompactSigmaHeader(criteria),
            GlobalSigmaNote = globalSigma, RampSigmaNote = rampSigma, HasStatistics = current is not null && current.Run.Status == "Completado",
            SavedMonoGlobalNote = savedMono.GlobalCriterion, SavedMonoRampNote = savedMono.Criterion, SavedMonoSummary = savedMono.View
        };
    }

    /// <summary>Imported saved fits are Da-only and compatibility-named D/G/C in criterion groups.
    /// They remain separate from «media ± DE»; the ramp row is primary, the resin row unfiltered.</summary>
    private static (string GlobalCriterion, string Criterion, DataView View) BuildSavedMonoScope(
        IReadOnlyList<BatchReportEntry> entries, BatchReportEntry? current)
    {
        bool es = UiText.Language == "es";
        try
        {
            var global = SavedMonoexponentialResults.Create(entries);
            var ramp = current is null ? null : SavedMonoexponentialResults.Create(new[] { current });
            var english = new[] { "Resin", "Ramps", "Saved fits", "Measured mono D (10⁻⁹ m²/s)",
                "Corrected mono D (10⁻⁹ m²/s)", "Mean M(central D) · not Mn/Mw (Da)",
                "Minimum R²", "Maximum R²", "Unavailable", "Protocol", "Conditions" };
            var spanish = new[] { "Resina", "Rampas", "Ajustes guardados", "D medido mono (10⁻⁹ m²/s)",
                "D corregido mono (10⁻⁹ m²/s)", "Media M(D central) · no Mn/Mw (Da)",
                "R² mínimo", "R² máximo", "No disponibles", "Protocolo", "Condiciones" };
            var table = new DataTable();
            foreach (var name in es ? spanish : english) table.Columns.Add(name);
            foreach (var row in global.Summary.Rows)
            {
                table.Rows.Add(SavedMonoexponentialResults.SummaryColumns
                    .Select((_, index) => (object)row.GetValueOrDefault(SavedMonoexponentialResults.SummaryColumns[index], string.Empty)).ToArray());
            }
            return (ResultScopeSavedMonoCriterion(global, false), ResultScopeSavedMonoCriterion(ramp, true), table.DefaultView);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            string exact = SharedText("Ajuste monoexponencial guardado: fuente no verificable; no se sustituyen valores ni se cambia el resultado.",
                "Saved mono-exponential fit: source cannot be verified; no values are substituted and the result is unchanged.");
            return (exact, exact, null);
        }
    }

    /// <summary>Compact fixed header. The exact criterion remains in each scope disclosure below.</summary>
    private static string ResultScopeCompactSigmaHeader(string[] criteria)
    {
        bool es = UiText.Language == "es";
        if (criteria.Length == 0) return es ? "σ · sin datos (Da)" : "σ · no data (Da)";
        if (criteria.Length > 1 || criteria[0].StartsWith("Métodos distintos", StringComparison.Ordinal))
            return es ? "σ · criterios mixtos (Da)" : "σ · mixed criteria (Da)";
        if (criteria[0] == "Sin umbral (histórico)") return es ? "σ log₁₀ · sin umbral (Da)" : "σ log₁₀ · unfiltered (Da)";
        if (criteria[0] == "Umbral no documentado") return es ? "σ · umbral desconocido (Da)" : "σ · unknown threshold (Da)";
        if (criteria[0].StartsWith("Umbral ", StringComparison.Ordinal) && criteria[0].EndsWith(" %", StringComparison.Ordinal))
        {
            string value = criteria[0]["Umbral ".Length..];
            return "σ log₁₀ · " + (es ? value : value.Replace(',', '.')) + " (Da)";
        }
        return es ? "σ · criterio guardado (Da)" : "σ · saved criterion (Da)";
    }

    private static string ResultScopeExclusions(int independent, int qualityBlocked, int responseUnknown = 0)
    {
        bool es = UiText.Language == "es";
        return (independent > 0 ? es
            ? $" {independent} señales independientes/no incluidas quedan fuera de la media."
            : $" {independent} independent/excluded signals are outside the mean." : "")
            + (responseUnknown > 0 ? es
            ? $" {responseUnknown} señales sin momentos por respuesta molecular desconocida; no implica un fallo del ajuste de difusión."
            : $" {responseUnknown} signals lack moments because molecular response is unknown; this does not imply diffusion-fit failure." : "")
            + (qualityBlocked > 0 ? es
            ? $" {qualityBlocked} señales bloqueadas por controles quedan fuera de la media descriptiva."
            : $" {qualityBlocked} control-blocked signals are outside the descriptive mean." : "");
    }

    private static string ResultScopeSigmaCriterion(string criterion)
    {
        bool es = UiText.Language == "es";
        if (criterion == "Sin umbral (histórico)") return es ? "sin umbral (histórico)" : "unfiltered (historical)";
        if (criterion == "Umbral no documentado") return es ? "umbral no documentado" : "threshold not documented";
        if (criterion == "Sin resultados") return es ? "sin resultados" : "no results";
        if (criterion.StartsWith("Métodos distintos", StringComparison.Ordinal))
            return es ? "métodos/umbrales mixtos; σ no combinada" : "mixed methods/thresholds; σ not pooled";
        if (criterion.StartsWith("Umbral ", StringComparison.Ordinal))
        {
            string value = criterion["Umbral ".Length..].Replace(" %", "", StringComparison.Ordinal);
            if (decimal.TryParse(value, NumberStyles.Float,
                    CultureInfo.GetCultureInfo("es-ES"), out decimal threshold))
            {
                return threshold == 0M
                    ? es ? "umbral 0 % (soporte positivo completo)" : "0% threshold (full positive support)"
                    : es ? "umbral relativo guardado " + value + " % del máximo"
                        : "saved relative threshold " + threshold.ToString("0.####", CultureInfo.InvariantCulture) + "% of maximum";
            }
        }
        return es ? "criterio guardado: " + criterion : "saved criterion: " + criterion;
    }

    private void SetScientificStatusDetail(string es, string en)
    {
        _scientificStatusDetail = (es, en);
        _statusDetail = ReferenceText.Pick(es, en);
        OnPropertyChanged(nameof(StatusDetail));
    }

    /// <summary>Retain a drag/drop exchange reference without changing analytical results or settings.</summary>
    public void RetainExchangeReference(ScientificExchangeReference value)
    {
        value.Validate();
        if (IsBusy) throw new InvalidOperationException("Wait for the current operation before retaining an exchange reference.");
        if (_project.ScientificExchanges.Any(r => r.RevisionId == value.RevisionId))
            throw new InvalidOperationException("This exchange revision is already retained; previous references are never replaced.");
        // Keep exported/detached snapshots immutable: after viewing one, begin a new working copy.
        if (ReferenceEquals(_project, _resultProject)) _resultProject = AnalysisRunner.Clone(_resultProject!);
        _reportEntries = _reportEntries.Select(e => ReferenceEquals(e.Project, _project)
            ? e with { Project = AnalysisRunner.Clone(e.Project) } : e).ToArray();
        _project.ScientificExchanges.Add(value);
        MarkRecoveryDirty();
        SetScientificStatusDetail(
            "Referencia de intercambio conservada. Guarde el proyecto; resultados anteriores intactos.",
            "Exchange reference retained. Save the project; previous results are unchanged.");
    }

    /// <summary>Snapshot of the analytical inputs. Reports, review, board and indexes are deliberately excluded.</summary>
    public string ScientificContextFingerprint
    {
        get
        {
            var sample = ScientificHelpEngine.Snapshot(_project.Sample);
            sample.Peaks = Peaks.Select(ScientificHelpEngine.Snapshot).ToList();
            sample.References = References.Select(ScientificHelpEngine.Snapshot).ToList();
            return ScientificHelpEngine.ConfigurationKey(sample, ScientificHelpEngine.Snapshot(Settings));
        }
    }

    public ScientificReviewRecord[] ScientificReviews => _project.ScientificReviews
        .Select(r => r.Snapshot()).ToArray();
    public ScientificReviewApplication[] ScientificReviewApplications => _project.ScientificReviewApplications
        .Select(a => a with { }).ToArray();
    public string ScientificOriginalContentHash
    {
        get
        {
            if (ReferenceEquals(_scientificVerifiedProject, _project)
                && _scientificVerifiedContext == ScientificContextFingerprint) return _scientificVerifiedOriginalHash;
            // A prior calculation may keep its cached raw-file hash while Options/Espectrómetro/selections
            // change in the editor. Without the current context, Save-for-review remains disabled.
            return _resultProject is not null
                && ScientificReviewReporting.ResinContext(_resultProject) == ScientificContextFingerprint
                && ScientificReviewProvenance.TryRunContentHash(_resultRun, out string hash) ? hash : "";
        }
    }

    public async Task<ScientificReviewHistorySource> PrepareScientificReviewHistoryAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var captured = CreateDosySnapshot(false);
        var editor = _project;
        string context = ScientificContextFingerprint;
        long revision = CurrentRecoveryRevision;
        string originalHash = "";
        try
        {
            var numbers = PelbeTor.Core.ExperimentExpression.Parse(captured.Sample.ExperimentExpression);
            var manifest = await Task.Run(() => TraceabilityService.Create(captured, numbers), ct);
            if (manifest.Files.Count == 0) throw new InvalidDataException("No original-file manifest is available.");
            originalHash = TraceabilityService.ContentFingerprint(manifest);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            ArgumentException or FormatException or InvalidDataException) { originalHash = ""; }

        EnsureContextUnchanged();
        _scientificVerifiedProject = editor;
        _scientificVerifiedContext = context;
        _scientificVerifiedOriginalHash = originalHash;
        return new(context, originalHash, ScientificReviewHistorySource.SourceNotice(originalHash));

        void EnsureContextUnchanged()
        {
            ct.ThrowIfCancellationRequested();
            if (!ReferenceEquals(_project, editor) || ScientificContextFingerprint != context ||
                revision != CurrentRecoveryRevision)
                throw new InvalidOperationException("The acquisition or parameters changed. Reopen the review for the current context.");
        }
    }

    internal void SetScientificHistoryNotice(string es, string en, string literalDetail = "")
        => SetScientificStatusDetail(es + literalDetail, en + literalDetail);

    public void AcceptScientificReview(ScientificReviewRecord review, string capturedContext)
    {
        review.Validate();
        if (IsBusy || !review.IsAccepted || capturedContext != ScientificContextFingerprint
            || review.AcquisitionFingerprint != capturedContext)
            throw new InvalidOperationException("The acquisition or parameters changed. Reopen the review for the current context.");
        if (_project.ScientificReviews.Any(r => r.Id == review.Id))
            throw new InvalidOperationException("This scientific review is already attached.");
        // Detach from any exported snapshot so saved scientific-review.json files stay immutable.
        if (ReferenceEquals(_project, _resultProject)) _resultProject = AnalysisRunner.Clone(_resultProject!);
        _reportEntries = _reportEntries.Select(e => ReferenceEquals(e.Project, _project)
            ? e with { Project = AnalysisRunner.Clone(e.Project) } : e).ToArray();
        _project.ScientificReviews.Add(review.Snapshot());
        if (review.OriginalContentHash is { Length: 64 } hash)
        {
            _scientificVerifiedProject = _project;
            _scientificVerifiedContext = capturedContext;
            _scientificVerifiedOriginalHash = hash;
        }
        bool sameRun = _resultProject is not null
            && ScientificReviewProvenance.MatchesRun(review, _resultProject, _resultRun);
        if (sameRun && !_resultProject!.ScientificReviews.Any(r => r.Id == review.Id))
            _resultProject.ScientificReviews.Add(review.Snapshot());
        OnPropertyChanged(nameof(ScientificReviews));
        MarkRecoveryDirty();
        if (sameRun)
            SetScientificStatusDetail(
                "Revisión científica vinculada al proyecto y al informe; resultados originales intactos.",
                "Scientific review linked to the project and report; original results remain unchanged.");
        else
            SetScientificStatusDetail(
                "Revisión guardada en el proyecto. No se añade al cálculo anterior: sus originales no coinciden o no pueden verificarse. Los resultados anteriores siguen intactos.",
                "Review saved in the project. Not attached to the previous calculation: its originals differ or cannot be verified. Previous results remain unchanged.");
    }

#if MAINVIEWMODEL_SCIENTIFIC_REVIEWS_APPLY_COPY // a second copy of a member that another file declares: kept out of the build (see README)
    /// <summary>Create or refresh a clearly timestamped analytical correction for a reviewed peak/reference.</summary>
    public async Task ApplyScientificReviewAsync(ScientificReviewRecord review, string target, string note,
        CancellationToken ct = default)
    {
        string es = note.Trim();
        string en = string.IsNullOrWhiteSpace(es) ? "No note was entered" : es;
        ct.ThrowIfCancellationRequested();
        if (IsBusy) throw new InvalidOperationException("Wait for the current operation before applying a validated correction.");
        review.Validate();
        if (!review.IsAccepted) throw new InvalidDataException("Validate the review before applying a correction.");
        string capturedChannel = review.Channel;
        var capturedSignals = Signals.Select(x => PelbeTor.Core.SignalDataExchange.Snapshot(x.Signal)).ToArray();
        var capturedPeaks = Peaks.Select(ScientificHelpEngine.Snapshot).ToArray();
        var capturedReferences = References.Select(ScientificHelpEngine.Snapshot).ToArray();
        WorkbenchSignal? capturedSignal = Enumerable.Range(0, capturedSignals.Length)
            .Where(i => ScientificReviewRecord.ChannelPath(Signals[i].Signal) == capturedChannel)
            .Select(i => capturedSignals[i]).FirstOrDefault();
        if (target == "peak")
        {
            if (review.PeakId is not { Length: > 0 }) throw new InvalidDataException("Only a validated mass peak can be applied.");
            review.Validate(capturedSignal, ct);
            if (Signals.Select(x => PelbeTor.Core.SignalDataExchange.Snapshot(x.Signal)).Zip(capturedSignals)
                .Any(pair => !PelbeTor.Core.WorkbenchExchange.DeepEquals(pair.First, pair.Second)))
                throw new InvalidOperationException("The same-ramp points changed; fresh review needed.");
            if (Peaks.Select(ScientificHelpEngine.Snapshot).Zip(capturedPeaks).Any(pair =>
                    !PelbeTor.Core.WorkbenchExchange.DeepEquals(pair.First, pair.Second))
                || References.Select(ScientificHelpEngine.Snapshot).Zip(capturedReferences)
                    .Any(pair => !PelbeTor.Core.WorkbenchExchange.DeepEquals(pair.First, pair.Second)))
                throw new InvalidOperationException("The peak or reference changed; review same-ramp context again.");
            var p = Peaks.FirstOrDefault(x => x.Id == review.PeakId)
                ?? throw new InvalidOperationException("The validated peak is no longer present. Begin harmonization again.");
            p.DiscardRose();
            p.MZSource = PeakMzSource.Edited;
            p.Channel = capturedChannel;
            p.SourceChannelsDetail = ScientificSelectionStamp(en, review);
            p.CenterMzText = review.CenterMzText;
            var clickedCenter = PelbeTor.Core.ExactDecimalText.Parse(review.CenterMzText);
            p.CenterDaText = review.ApplicationCenterDaText ??
                (clickedCenter == null ? PelbeTor.Core.MzCalibration.ApplyNominalDa(p.MZSource, p.CenterMzText) : clickedCenter.Value.ToString());
            p.LowerMzText = review.LowerMzText;
            p.ApplicationLowerDaText = review.ApplicationLowerDaText;
            p.UpperMzText = review.UpperMzText;
            p.ApplicationUpperDaText = review.ApplicationUpperDaText;
            p.OnToleranceChanged();
            InvalidateResults();
            SetScientificStatusDetail($"Pico actualizado en Da con fecha, hora y canal. {review.Rationale}",
                $"Peak updated in Da with date, time and channel. {review.Rationale}");
        }
        else if (target == "reference")
        {
            if (review.SubjectJson.Length == 0) throw new InvalidDataException("No reference context is available to update.");
            var subject = JsonSerializer.Deserialize<SignalSelection>(review.SubjectJson)
                ?? throw new InvalidDataException("The reference context is invalid.");
            review.Validate(capturedSignal, ct, subject);
            if (Signals.Select(x => PelbeTor.Core.SignalDataExchange.Snapshot(x.Signal)).Zip(capturedSignals)
                .Any(pair => !PelbeTor.Core.WorkbenchExchange.DeepEquals(pair.First, pair.Second)))
                throw new InvalidOperationException("The same-ramp points changed; fresh review needed.");
            if (Peaks.Select(ScientificHelpEngine.Snapshot).Zip(capturedPeaks).Any(pair =>
                    !PelbeTor.Core.WorkbenchExchange.DeepEquals(pair.First, pair.Second)))
                throw new InvalidOperationException("A peak selection changed; fresh review needed.");
            var reference = References.FirstOrDefault(x => x.Id == review.ReferenceId)
                ?? throw new InvalidOperationException("The validated reference is no longer present. Begin harmonization again.");
            subject.Id = reference.Id;
            reference.ApplyReviewedSubject(subject, ScientificSelectionStamp(en, review), review);
            InvalidateResults();
            SetScientificStatusDetail($"Referencia actualizada en Da con fecha, hora y canal. {review.Rationale}",
                $"Reference updated in Da with date, time and channel. {review.Rationale}");
        }
        else throw new ArgumentException("Unknown validated-review correction target.", nameof(target));
        review.AppliedAtUtc = DateTimeOffset.Now;
        review.AppliedNote = review.Rationale == en ? en : review.Rationale + (UiText.Language == "es" ? ". Motivo: " : ". Reason: ") + en;
        var application = ScientificReviewApplication.Create(review, target, note);
        _project.ScientificReviewApplications.Add(application);
        OnPropertyChanged(nameof(ScientificReviewApplications));
        MarkRecoveryDirty();
    }
#endif
}
