/*
 * Handles the measured-D proposal, detached DOSY ramp snapshots, per-experiment gradient input,
 * assignment-review sources and family-map revisions, all on shared view-model state. That state
 * is IsBusy, ScientificContextFingerprint, the working project (_project), the displayed result
 * (_resultProject, _resultRun, _results) and the retained report entries. The methods that change
 * scientific settings or retained results take their identities before awaiting. After background
 * work they compare fingerprints or references again and commit only when nothing moved. Snapshots
 * are built with AnalysisRunner.Clone, so callers get objects detached from the live editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PelbeTor.App.Infrastructure;
using PelbeTor.App.Views;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Checks run in a fixed order: busy or missing proposal, per-ramp Auto, stale context, sample
    /// mapping error, MATLAB engine. Each refusal sets DiffusionSpaceStatus, notifies and returns
    /// before Settings is touched, so the editor changes only after every gate and the user's
    /// confirmation pass.
    /// </summary>
    public async Task ApplyDiffusionSpaceAsync()
    {
        // The property pattern rejects both a null proposal and one whose CanApply is false, and
        // binds the proposal for use below.
        if (IsBusy || _diffusionSpaceProposal is not { CanApply: true } proposal ||
            _diffusionProposalSample is null) return;
        if (Settings.AutomaticSupport is not null)
        {
            _diffusionSpaceStatus = UiText.Language == "es"
                ? "Automático por rampa está activo. Cambie explícitamente a Manual antes de fijar esta propuesta para una sola rampa."
                : "Per-ramp Auto is active. Switch explicitly to Manual before fixing this single-ramp proposal.";
            OnPropertyChanged(nameof(DiffusionSpaceStatus));
            return;
        }
        // The proposal carries the fingerprint of the configuration it was estimated under. Any
        // later change to input or settings makes it stale.
        if (_diffusionProposalContext != ScientificContextFingerprint)
        {
            _diffusionSpaceStatus = UiText.Language == "es"
                ? "La propuesta pertenece a otra entrada/configuración. Estime de nuevo antes de aplicar."
                : "The proposal belongs to another input/configuration. Estimate again before applying.";
            OnPropertyChanged(nameof(DiffusionSpaceStatus));
            return;
        }
        if (!string.IsNullOrWhiteSpace(_diffusionProposalSample.SelectionMappingError))
        {
            // Diagnose only the proposal sample.
            _diffusionSpaceStatus = DiffusionMappingNotice(_diffusionProposalSample).TrimStart();
            OnPropertyChanged(nameof(DiffusionSpaceStatus));
            return;
        }
        if (Settings.InversionEngine == "matlab")
        {
            _diffusionSpaceStatus = UiText.Language == "es"
                ? "La política medida requiere un motor C# nativo. Elija explícitamente el motor y vuelva a estimar; no se cambia automáticamente."
                : "Measured support requires a native C# engine. Explicitly choose the engine and estimate again; it is not changed automatically.";
            OnPropertyChanged(nameof(DiffusionSpaceStatus));
            return;
        }
        // Summing the bounds catches NaN or infinity in either one. For example lo = 1e-10 and hi
        // = 5e-9 pass, while lo = 0 or hi == lo throw. This throw sits outside the try, so it
        // reaches the caller rather than the status text.
        double lo = proposal.SuggestedMinimumMeasuredD, hi = proposal.SuggestedMaximumMeasuredD;
        if (!double.IsFinite(lo + hi) || lo <= 0 || hi <= lo)
            throw new InvalidOperationException("No admissible measured-D proposal is available.");
        var proposalSample = _diffusionProposalSample;
        try
        {
            // IsBusy is raised before the await so a second call is rejected by the first guard
            // while the originals are re-hashed.
            _runCancellation = new CancellationTokenSource(); IsBusy = true;
            var manifest = await new TraceabilityService().CreateInputManifestAsync(
                proposalSample.DataRoot,
                PelbeTor.Core.ExperimentExpression.Parse(proposalSample.ExperimentExpression),
                proposalSample.ProcessNumber, _runCancellation.Token);
            // The manifest is rebuilt from the files on disk and its fingerprint compared with the
            // one recorded for the proposal. The context is checked again because the await let
            // the user change settings meanwhile.
            if (_diffusionProposalOriginals != TraceabilityService.ContentFingerprint(manifest)
                || _diffusionProposalContext != ScientificContextFingerprint)
                throw new InvalidOperationException(UiText.Language == "es"
                    ? "Los originales cambiaron desde la propuesta. Estime de nuevo; no se cambia el editor."
                    : "Original files changed since the proposal. Estimate again; the editor is unchanged.");
        }
        catch (Exception x)
        {
            // Cancellation gets a fixed message. Any other failure, including the two refusals
            // thrown above, shows its own message. The finally block still clears IsBusy and
            // disposes the token source before this return takes effect.
            _diffusionSpaceStatus = x is OperationCanceledException
                ? (UiText.Language == "es" ? "Aplicación cancelada; editor conservado." : "Application cancelled; editor retained.")
                : x.Message;
            OnPropertyChanged(nameof(DiffusionSpaceStatus)); return;
        }
        finally { IsBusy = false; _runCancellation?.Dispose(); _runCancellation = null; }
        // Labels how the previous recipe's axis was read: kernel mode first, otherwise historical
        // final D when no support policy exists yet, otherwise measured D.
        string duringLabel = Settings.InversionAxisMode == "kernel"
            ? (UiText.Language == "es" ? "coeficiente del kernel" : "kernel coefficient")
            : (Settings.SupportPolicy is null
                ? (UiText.Language == "es" ? "D final histórica" : "historical final D")
                : (UiText.Language == "es" ? "D medida" : "measured D"));
        // The confirmation text puts the previous recipe before the proposal's own description, so
        // the user compares old and new in one dialog.
        string diff = (UiText.Language == "es" ? "Receta anterior (" : "Previous recipe (") + duringLabel
            + "): " + ScientificConfigurationRecipe + "\n\n"
            + proposal.Describe(UiText.Language)
            + (UiText.Language == "es"
                ? "\n\n¿Usar este espacio D MEDIDO para el próximo cálculo? Cambia explícitamente " +
                  "el convenio de la malla, activa la comprobación de soporte y el protocolo de componentes. " +
                  "Conserva algoritmo, bins, regularización y calibración. No garantiza cerrar colas, no ejecuta ILT, " +
                  "no altera resultados ni informes anteriores. La propuesta queda vinculada a ESTA rampa y sus señales: no se propaga como válida a todo el batch; las otras rampas requieren su propia revisión."
                : "\n\nUse this MEASURED-D support for the next calculation? This explicitly changes the grid convention and enables support preflight and the component protocol. Algorithm, bins, regularization and calibration are retained. Closed tails are not guaranteed; no ILT is run and previous results/reports are unchanged. The proposal is bound to THIS ramp and its signals: it is not valid for the whole batch; other ramps require their own review.");
        // An injected ConfirmScientificConfigurationChange delegate takes precedence. Only when it
        // is null does the modal dialog run. A false answer returns with Settings untouched.
        if (!(ConfirmScientificConfigurationChange?.Invoke(diff)
            ?? PelbeTor.SharedUI.ScientificConfigurationDialog.Confirm(null,
                   UiText.Language == "es" ? "Revisar propuesta de espacio D" : "Review D-support proposal", diff,
                   Array.Empty<string>(), UiText.Language, diff))) return;
        // Only the axis mode, the D bounds, the support policy and the component protocol are
        // written. Algorithm, bins, regularization and calibration keep their values.
        Settings.InversionAxisMode = "diffusion"; Settings.MinimumDiffusion = lo; Settings.MaximumDiffusion = hi;
        // A non-null SupportPolicy also makes later recipe labels read "measured D" on the next
        // application.
        Settings.SupportPolicy = new() { LinearProposal = proposal };
        Settings.ComponentSeparationProtocol = "valley-basin-native-v2-censored";
        NotifyExplicitScientificConfigurationChange(
            "Espacio D medido aceptado para la próxima revisión; resultado mostrado intacto.",
            "Measured-D support accepted for the next revision; displayed result unchanged.");
        _diffusionSpaceStatus = (UiText.Language == "es"
                ? "Propuesta aplicada sólo al editor. Pulse Calcular para crear una revisión nueva. "
                : "Proposal applied to the editor only. Calculate to create a new revision. ")
            + proposal.Describe(UiText.Language);
        // The audit line pairs the proposal's input hash with the fingerprint of the original
        // files verified above.
        AddAuditFeed("Measured-D support proposal accepted", proposal.InputSha256 + " · original content " + _diffusionProposalOriginals);
        OnPropertyChanged(nameof(Settings)); OnPropertyChanged(nameof(DiffusionSpaceStatus)); MarkRecoveryDirty();
        // Clearing the proposal makes the first guard fail, so the same proposal cannot be applied
        // twice. The command is told to re-query CanExecute.
        _diffusionSpaceProposal = null; ApplyDiffusionSpaceCommand.RaiseCanExecuteChanged();
    }
    public bool DosyHasDisplayedSource => _resultProject is not null;
    /// <summary>
    /// With displayed set, returns a clone of the accepted result project and throws if none
    /// exists. Otherwise clones the working project and replaces its peaks, references and settings
    /// with clones of the live editor collections. Both paths refuse while a calculation is busy.
    /// </summary>
    public AnalysisProject CreateDosySnapshot(bool displayed)
    {
        if (IsBusy) throw new InvalidOperationException("Wait for the current calculation / Espere al cálculo actual.");
        if (displayed) return AnalysisRunner.Clone(_resultProject ?? throw new InvalidOperationException("No displayed result source."));
        var p = AnalysisRunner.Clone(_project);
        p.Sample.Peaks = Peaks.Select(AnalysisRunner.Clone).ToList();
        p.Sample.References = References.Select(AnalysisRunner.Clone).ToList(); p.Settings = AnalysisRunner.Clone(Settings); return p;
    }
    /// <summary>
    /// Chooses a source in priority order: retained result ramps when displayed is set, then staged
    /// batch samples, then one "current" snapshot built from the template.
    /// </summary>
    public IReadOnlyList<DosyRampSnapshot> CreateDosyRampSnapshots(bool displayed)
    {
        var template = CreateDosySnapshot(displayed);
        var retained = _reportEntries.AsEnumerable();
        // The displayed result is put first, so DistinctBy and the later GroupBy keep it over any
        // report entry with the same RunId or ramp.
        if (_resultProject is not null && _resultRun is not null && _results is not null)
            retained = new[] { new BatchReportEntry(_resultProject, _resultRun, _results) }.Concat(retained);
        // Entries whose project fails ValidateScientificSnapshot are dropped. For a duplicate
        // RunId the first occurrence is kept.
        var entries = retained
            .Where(e => e.Project.ValidateScientificSnapshot())
            .DistinctBy(e => e.Run.RunId).ToArray();
        if (displayed)
        {
            // One snapshot per data root, parsed experiment list and process number; the flag marks the ramp
            // matching the template's data root, expression and process number.
            var current = entries
                .GroupBy(e => (e.Project.Sample.DataRoot, string.Join(',', PelbeTor.Core.ExperimentExpression.Parse(e.Project.Sample.ExperimentExpression)), e.Project.Sample.ProcessNumber))
                .Select(g => g.First()).Select(e => new DosyRampSnapshot(
                    $"{e.Run.RunId:N}:{e.Project.Sample.ProcessNumber}",
                    $"{e.Project.SampleName} · exp. {e.Project.Sample.ExperimentExpression} · pdata/{e.Project.Sample.ProcessNumber} · {e.Project.Sample.DataRoot}",
                    e.Project.Sample.DataRoot == template.Sample.DataRoot
                        && e.Project.Sample.ExperimentExpression == template.Sample.ExperimentExpression
                        && e.Project.Sample.ProcessNumber == template.Sample.ProcessNumber,
                    AnalysisRunner.Clone(e.Project),
                    TransformData(e.Results.TransformedData)))
                .ToArray();
            // When no retained entry survives, displayed mode falls through to the batch or
            // current path instead of returning an empty list.
            if (current.Length > 0) return current;
        }
        // Only batch samples marked StagedForAssay become ramps. Unstaged ones are ignored.
        var batch = BatchSamples.Where(s => s.StagedForAssay).ToArray();
        // With nothing staged, the single snapshot is flagged as the current ramp and uses the
        // last results' transformed data. It throws "No data" when no results exist yet.
        if (batch.Length == 0) return new[] {
            new DosyRampSnapshot("current", $"{template.SampleName} · exp. {template.Sample.ExperimentExpression} · pdata/{template.Sample.ProcessNumber} · {template.Sample.DataRoot}", true, template, TransformData(_results?.TransformedData ?? throw new InvalidOperationException("No data"))) };
        return batch.Select(source =>
        {
            // Batch ramps reuse the template's settings and peaks but point at each staged source;
            // they get empty data: the displayed result belongs to another ramp and is not accepted for them.
            var p = AnalysisRunner.Clone(template);
            // Only the three fields that identify the source are replaced. The key below joins
            // those same three with '|', so two staged samples with equal fields share a key.
            p.Sample.DataRoot = source.DataRoot; p.Sample.ExperimentExpression = source.ExperimentExpression; p.Sample.ProcessNumber = source.ProcessNumber;
            return new DosyRampSnapshot($"{source.DataRoot}|{source.ExperimentExpression}|{source.ProcessNumber}", $"{source.Name} · exp. {source.ExperimentExpression} · pdata/{source.ProcessNumber} · {source.DataRoot}", false, p, TransformData(EmptyData()));
        }).ToArray();
    }
    /// <summary>
    /// Each of these option properties builds a new array on every read. Each entry is an
    /// identifier followed by Spanish and English labels.
    /// </summary>
    public EncodingOption[] EncodingModes => new EncodingOption[]
    {
        new("percentage", "GPZ (%) y gradiente al 100 %", "GPZ (%) and calibrated gradient at 100%"),
        new("gradientList", "Gradientes absolutos por experimento", "Absolute gradients per experiment"),
        new("bValues", "Valores de b por experimento", "b values per experiment")
    };

    public EncodingOption[] TimingModels => new EncodingOption[]
    {
        new("coefficients", "Coeficientes del perfil (heredado)", "Profile coefficients (legacy)"),
        new("sequence", "Modelo explícito de secuencia y forma", "Explicit sequence and waveform model")
    };

    public EncodingOption[] SequenceFamilies => new EncodingOption[]
    {
        new("monopolar", "Monopolar", "Monopolar"),
        new("bipolar", "Bipolar equilibrada", "Balanced bipolar"),
        new("oneShot", "Bipolar desequilibrada (one-shot)", "Unbalanced bipolar (one-shot)"),
        new("doubleMonopolar", "Doble monopolar (bloques iguales)", "Double monopolar (equal blocks)"),
        new("doubleBipolar", "Doble bipolar (bloques iguales)", "Double bipolar (equal blocks)")
    };

    public EncodingOption[] WaveformModels => new EncodingOption[]
    {
        new("rectangle", "Rectangular", "Rectangular"),
        new("sine", "Seno", "Sine"),
        new("sineSquared", "Seno al cuadrado", "Sine squared"),
        new("trapezoid10", "Trapezoide simétrico 10 %", "Symmetric 10% trapezoid"),
        new("smsq10", "Rectangular suavizada 10 % (SMSQ)", "10% smoothed rectangle (SMSQ)")
    };

    public AsyncRelayCommand EditGradientInputCommand { get; private set; }

    /// <summary>
    /// Works only when no calculation is busy and the custom calibration is an absolute profile
    /// with explicit per-experiment inputs. Otherwise it leaves a hint in StatusText.
    /// </summary>
    private async Task EditGradientInputAsync()
    {
        if (IsBusy) return;
        var profile = Settings.CustomCalibration;
        if (profile is null || !profile.UsesExplicitInputs)
        {
            StatusText = ReferenceText.Pick(
                "Primero aplique un perfil absoluto con entrada por experimento.",
                "First apply an absolute profile with per-experiment input.");
            return;
        }

        IsBusy = true;
        try
        {
            SyncProjectCollections();
            var sample = _project.Sample;
            // Discovery reads the data root on a worker thread with the active profile.
            // ValidateRange then checks the result against the sample. Any exception lands in the
            // catch below and its message goes to StatusDetail.
            var discovered = await Task.Run<NumericExperimentInfo[]>(() =>
            {
                var spectrum = new BrukerSpectrumService();
                return RampDetector.ValidateRange(
                    sample,
                    spectrum.Discover(sample.DataRoot, sample.ProcessNumber, new[] { profile }));
            });

            // The dialog is modal and owned by the main window. Closing it without accepted input
            // returns with the sample unchanged, and the finally block still clears IsBusy.
            var window = new GradientInputWindow(sample, profile, discovered)
            {
                Owner = Application.Current.MainWindow
            };
            if (window.ShowDialog() != true || window.AcceptedInput is not { } input)
                return;

            // The new input is assigned before the save. If the save throws, the assignment stays
            // and the catch reports the failure.
            sample.GradientInput = input;
            AddAuditFeed("Encoding",
                $"{sample.DataRoot} · {sample.ExperimentExpression} · {input.Mode} · {input.Unit} · {input.Source}");
            await SaveProjectIfKnownAsync();
            StatusText = ReferenceText.Pick(
                "Lista validada para esta rampa; vuelva a calcular para actualizar resultados.",
                "List validated for this ramp; rerun analysis to update results.");
        }
        catch (Exception failure)
        {
            StatusText = ReferenceText.Pick(
                "Revise los gradientes de esta rampa",
                "Review this ramp's gradients");
            StatusDetail = failure.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Builds a review source bound to the current context, recovery revision and a content hash of
    /// the original files. The returned ReverifyAsync callback lets the consumer repeat the hash
    /// check later.
    /// </summary>
    public async Task<AssignmentSourceSnapshot> CreateAssignmentSourceAsync(CancellationToken ct = default)
    {
        var (shown, info, identity) = CreateRegionSnapshot();
        // CreateRegionSnapshot must yield both the shown spectrum and its info. Either being null
        // means no spectrum is open.
        if (shown is null || info is null) throw new InvalidOperationException("Open the current spectrum before reviewing assignment evidence.");
        var context = ScientificContextFingerprint;
        var revision = CurrentRecoveryRevision;
        // Uses the working snapshot, not the displayed one. CreateDosySnapshot throws while a
        // calculation is busy.
        var dosy = CreateDosySnapshot(false);
        var sample = dosy.Sample;
        var trace = new TraceabilityService();
        var hash = TraceabilityService.ContentFingerprint(await trace.CreateInputManifestAsync(
            sample.DataRoot, PelbeTor.Core.ExperimentExpression.Parse(sample.ExperimentExpression), sample.ProcessNumber, ct));
        // The ValidateSource callback: re-reads the acquisition files and refuses once their content no longer matches the hash above.
        async Task ReverifyAsync(CancellationToken token) { if (TraceabilityService.ContentFingerprint(await trace.CreateInputManifestAsync(sample.DataRoot, PelbeTor.Core.ExperimentExpression.Parse(sample.ExperimentExpression), sample.ProcessNumber, token)) != hash) throw new InvalidDataException("The original spectra changed since this review was opened; reopen it."); }
        // Region scanning runs off the UI thread and honours ct. BuildChecked receives a label
        // naming the session identity and the pdata path.
        var current = await Task.Run(() =>
        {
            var raw = RegionExtractionScientificReview.ToSpectrum(shown);
            var fragment = RegionScanFragment.Identify(raw);
            return (shown, info, RegionScan.BuildChecked(info, raw.Points, raw.DataPoints, fragment,
                "Working session snapshot " + identity,
                sample.DataRoot + " / pdata / " + sample.ProcessNumber));
        }, ct);
        // The files are hashed again after the scan, since they may have changed while it ran.
        await ReverifyAsync(ct);
        // The session must still have the same context and recovery revision and be idle.
        // Otherwise the captured evidence no longer describes it.
        if (context != ScientificContextFingerprint || revision != CurrentRecoveryRevision || IsBusy)
            throw new InvalidOperationException("Working session changed; reopen this review.");
        // Observed ppm values are de-duplicated by exact equality before being handed over with
        // the hash and verification callback.
        return new(context, revision, current.Item2.ObservedNucleus, current.Item2.Solvent,
            current.Item3.ObservedPeaks.Select(p => p.ObservedPpm).Distinct().ToArray(), hash, ReverifyAsync);
    }

    /// <summary>
    /// The public list returns Snapshot() copies. The internal one returns the stored instances. A
    /// null history yields an empty array in both.
    /// </summary>
    public FamilyMapCalibrationRevision[] FamilyMapRevisions =>
        (_project.FamilyMapRevisions ?? new()).Select(r => r.Snapshot()).ToArray();
    internal FamilyMapCalibrationRevision[] FamilyMapRevisionCandidates =>
        (_project.FamilyMapRevisions ?? new()).ToArray();

    /// <summary>
    /// Prepares the new revision history and updated copies of the accepted result and reports on a
    /// worker thread. It runs the optional verification, then publishes only if every captured
    /// identity is still current.
    /// </summary>
    public async Task RetainFamilyMapRevisionAsync(
        FamilyMapCalibrationRevision revision,
        string capturedContext,
        CancellationToken ct = default,
        Func<CancellationToken, Task>? verifyBeforeCommit = null)
    {
        ct.ThrowIfCancellationRequested();
        // Revisions built from a synthetic source are refused, as is any call made under a
        // different context or while busy.
        if (IsBusy || capturedContext != ScientificContextFingerprint || revision.SourceSynthetic)
            throw new InvalidOperationException("Reopen the current experimental map before retaining a global family revision.");
        // These references and counters are compared by identity at the commit point. Replacing
        // any of them in the meantime aborts the publish.
        var project = _project;
        var history = project.FamilyMapRevisions;
        var accepted = _resultProject;
        var reports = _reportEntries;
        var epoch = _recoveryDirtyEpoch;
        var recovery = _recoveryRevision;
        var prepared = await Task.Run(() =>
        {
            // The new history is snapshots of the existing revisions plus the new one.
            // ValidateCollection checks the whole collection and throws on an invalid combination.
            var list = (history ?? new()).Select(r => r.Snapshot(ct))
                .Append(revision.Snapshot(ct)).ToList();
            FamilyMapCalibration.ValidateCollection(list, ct);
            // The accepted project and every report project are cloned, so the background work
            // never mutates live objects.
            var acceptedCopy = accepted is null ? null : AnalysisRunner.Clone(accepted);
            var reportCopies = reports.Select(e =>
            {
                ct.ThrowIfCancellationRequested();
                return e with { Project = AnalysisRunner.Clone(e.Project) };
            }).ToArray();
            // Only copies whose resin context equals the captured context get the new history.
            // Each gets its own snapshots, so no revision instance is shared between projects.
            if (acceptedCopy is not null && ScientificReviewReporting.ResinContext(acceptedCopy) == capturedContext)
                acceptedCopy.FamilyMapRevisions = list.Select(r => r.Snapshot(ct)).ToList();
            foreach (var report in reportCopies.Where(e => ScientificReviewReporting.ResinContext(e.Project) == capturedContext))
            {
                ct.ThrowIfCancellationRequested();
                report.Project.FamilyMapRevisions = list.Select(r => r.Snapshot(ct)).ToList();
            }
            ct.ThrowIfCancellationRequested();
            return (List: list, Accepted: acceptedCopy, Reports: reportCopies);
        }, ct);
        // The caller's verification runs after preparation and before the commit check. Throwing
        // here leaves nothing published.
        if (verifyBeforeCommit is not null) await verifyBeforeCommit(ct);
        ct.ThrowIfCancellationRequested();
        // Re-check identity in the same non-awaited commit point. A changed context or
        // replaced project/report collection is never combined with this revision.
        if (IsBusy || capturedContext != ScientificContextFingerprint || !ReferenceEquals(_project, project)
            || !ReferenceEquals(project.FamilyMapRevisions, history)
            || !ReferenceEquals(_resultProject, accepted) || !ReferenceEquals(_reportEntries, reports)
            || epoch != _recoveryDirtyEpoch || recovery != _recoveryRevision)
            throw new OperationCanceledException("Context, project or retained results changed; no family revision published.", ct);
        // No await lies between the identity check and these assignments, so all three references
        // are replaced together.
        _resultProject = prepared.Accepted; _reportEntries = prepared.Reports; project.FamilyMapRevisions = prepared.List;
        // Marks the session as dirty for recovery and notifies the revision list, because the
        // project now holds a new history.
        MarkRecoveryDirty();
        OnPropertyChanged(nameof(FamilyMapRevisions));
        SetScientificStatusDetail(
            "Conversión familiar global conservada como nueva revisión independiente, sin alterar el cálculo aceptado. Guarde el proyecto.",
            "Global family conversion retained as a new standalone revision without changing the accepted calculation. Save the project.");
    }
}
