/*
 * Prepares a reference-factor transfer offer without applying it. Archived TTMS sources are paired
 * with every batch ramp that shares the open sample's data root and process number. On the calling
 * thread it snapshots the project, an editor stamp, the settings and a cloned copy of the edited
 * sample. It then loads sources and captures target contexts on a worker task using only those
 * copies, and discards the result if the project or stamp changed meanwhile. IsBusy and the shared
 * _runCancellation field bracket the whole operation and are reset in finally.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;
using PelbeTor.DesktopUi;
using Microsoft.Win32;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Returns one choice per loadable source, each listing every target with its description,
    /// blockers and thermal factor. It throws if another operation is running, on cancellation, or
    /// when the project or selection changed during reading.
    /// </summary>
    public async Task<ResinReferenceFactorTransferPreparation> PrepareReferenceFactorTransferAsync()
    {
        // IsBusy also guards the shared _runCancellation field, which this method overwrites
        // below.
        if (IsBusy) throw new InvalidOperationException(ReferenceText.Pick("Espere a que termine la operación actual.", "Wait for the current operation to finish."));
        var owner = _project!;
        // Compared again after the background work so that edits made during reading invalidate
        // the result.
        var stamp = TransferEditorStamp();
        // Settings and sample are cloned so the worker task never touches live editor objects; the
        // clone then takes the editor's current References and Peaks collections, so unsaved edits
        // are what gets checked.
        var settings = AnalysisRunner.Clone(Settings);
        var edited = AnalysisRunner.Clone(_project!.Sample);
        edited.References = [.. References.Select(AnalysisRunner.Clone)];
        edited.Peaks = [.. Peaks.Select(AnalysisRunner.Clone)];
        // A batch row whose configuration is the project's own sample is swapped for the edited
        // clone; other rows get private clones. Original keeps the stored configuration for the
        // signature hashed later.
        var targets = BatchSamples.Where(r => SameResin(r.DataRoot, edited.DataRoot) &&
            r.Configuration.ProcessNumber == edited.ProcessNumber)
            .Select(r => (
                Sample: r, Original: r.Configuration,
                Configuration: ReferenceEquals(r.Configuration, _project!.Sample) ? edited : AnalysisRunner.Clone(r.Configuration),
                r.Display)).ToList();
        // With no matching batch row, the open sample alone becomes the target, with a null
        // BatchSample and RampIdentity as its label.
        if (targets.Count == 0) targets.Add((null!, _project!.Sample, edited, RampIdentity));
        // Runs, report entries and the current result run are merged, filtered to status
        // "Completado" and deduplicated by RunId, keeping the first occurrence, before cloning.
        var candidates = Runs.Concat(_reportEntries.Select(e => e.Run)).Concat(_resultRun is null ? [] : [_resultRun])
            .Where(r => r.Status == "Completado").DistinctBy(r => r.RunId).Select(AnalysisRunner.Clone).ToArray();
        // The token source lives in the shared field so the worker task observes cancellation
        // through ct; finally disposes and clears it.
        _runCancellation = new CancellationTokenSource();
        var ct = _runCancellation.Token;
        IsBusy = true;
        try
        {
            StatusText = ReferenceText.Pick("Leyendo fuentes TTMS archivadas · sin aplicar", "Reading archived TTMS sources · not applying");
            var preparation = await Task.Run(() =>
            {
                var sources = new List<ReferenceFactorTransferSource>();
                var load = new List<string>();
                // Registered sources are loaded first; the load list collects failure messages
                // that end up in the notice when no choice exists.
                sources.AddRange(LoadRegisteredTtmsSources(owner, edited, ct, load));
                foreach (var run in candidates)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // A null result simply adds no source. A failure on one run is recorded as
                        // "runid-without-dashes: message" and does not stop the others, while
                        // cancellation and out-of-memory still propagate.
                        if (LoadTransferSource(owner.ProjectId, edited, run, ct) is { } source)
                            sources.Add(source);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                    {
                        load.Add(run.RunId.ToString("N") + ": " + ex.Message);
                    }
                }
                var captured = new List<(ReferenceFactorTransferContext? Target, string Id, string Description, string[] Blockers, double? ThermalFactor, bool ExistingTransfer)>();
                // Keys are the sorted experiment numbers joined by commas, so expressions parsing
                // to {3,1} and {1,3} both give "1,3". A key shared by two or more targets marks a
                // ramp that occurs twice in the batch. Unparsable expressions yield null and are
                // dropped by OfType.
                var sameExperiment = targets.Select(t =>
                    {
                        try { return string.Join(",", PelbeTor.Core.ExperimentExpression.Parse(t.Configuration.ExperimentExpression).Order()); }
                        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException) { return null; }
                    })
                    .OfType<string>().GroupBy(e => e).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.Ordinal);
                // Keyed by the captured context hash; TryAdd keeps only the first target for a
                // given hash.
                var reference = new Dictionary<string, (BatchSample? Sample, SampleConfiguration Configuration, string Signature)>();
                foreach (var target in targets)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        var context = ReferenceFactorTransfer.CaptureContext(target.Configuration, settings,
                            target.Sample?.Name ?? TransferSampleIdentity(owner, target.Configuration), ct);
                        var blockers = new List<string>();
                        // Uses the same sorted, comma-joined key format as sameExperiment so the
                        // lookup matches.
                        if (sameExperiment.Contains(string.Join(",", context.ExperimentNumbers.Order())))
                            blockers.Add(ReferenceText.Pick(
                                "La misma rampa aparece varias veces en el lote; resuelva la ambigüedad antes de transferir.",
                                "The same ramp occurs more than once in the batch; resolve the ambiguity before transfer."));
                        // Each condition adds a blocker instead of throwing, so the target is
                        // still listed with its reasons.
                        if (target.Configuration.References.Any(r => r.Enabled))
                            blockers.Add(ReferenceText.Pick(
                                "Tiene una referencia local activa; desactívela explícitamente antes de elegir transferencia.",
                                "Has an enabled local reference; explicitly disable it before choosing transfer."));
                        if (target.Configuration.ReferenceFactorTransfer is not null)
                            blockers.Add(ReferenceText.Pick(
                                "Ya conserva una decisión de transferencia. Retírela explícitamente antes de sustituirla.",
                                "Already retains a transfer decision. Explicitly remove it before replacement."));
                        if (target.Configuration.NoInternalReferenceDecision is not null)
                            blockers.Add(ReferenceText.Pick(
                                "Conserva una decisión sin patrón. Retírela explícitamente antes de elegir transferencia.",
                                "Retains a no-standard decision. Explicitly remove it before choosing transfer."));
                        // Temperature factor fT = ReferenceTemperatureK divided by either the
                        // acquisition mean or the manual temperature, or 1 when correction is off;
                        // e.g. 298.15 K over 300 K gives about 0.993833.
                        var factor = settings.CorrectTemperature ? settings.ReferenceTemperatureK /
                            (settings.UseAcquisitionTemperature ? context.MeanTemperatureK : settings.ManualTemperatureK) : 1d;
                        // Numbers are formatted with UiText.Culture: mean temperature to three
                        // decimals, fT with nine significant digits.
                        var description = $"1H · {context.Solvent} · {context.ProbeName} · {context.ExperimentNumbers.Length} " +
                            $"{ReferenceText.Pick("adquisiciones", "acquisitions")} · TE=" +
                            $"{context.MeanTemperatureK.ToString("0.000", UiText.Culture)} K · fT=" +
                            $"{factor.ToString("G9", UiText.Culture)}" +
                            ReferenceText.Pick("\nfRef fuente constante; fT propio del destino. La señal TTMS destino no se ajustará localmente.", "\nConstant source fRef; destination-specific fT. Destination TTMS is not fitted locally.") +
                            (settings.InversionEngine == "matlab"
                                ? ReferenceText.Pick("\nAVISO DE MOTOR: puede guardar este permiso futuro sin cambiar su receta MATLAB. Antes de un cálculo molecular con transferencia debe elegir explícitamente un motor C#; MATLAB permanece bloqueado para ese cálculo. No se cambia automáticamente.",
                                    "\nENGINE NOTICE: this future permission can be retained without changing your MATLAB recipe. Before a molecular calculation with transfer, explicitly choose a C# engine; MATLAB remains blocked for that calculation. It is not changed automatically.")
                                : "");
                        // Existing local assignment errors are appended as "key: value" lines
                        // rather than cleared.
                        if (target.Configuration.ReferenceAssignmentErrors.Count > 0)
                            description += ReferenceText.Pick(
                                "\nAVISOS LOCALES CONSERVADOS: no se consiguió asignar/ajustar la referencia local. El permiso transferido no borra esos avisos ni afirma aceptación local.\n",
                                "\nLOCAL FINDINGS RETAINED: local reference assignment/fitting was unsuccessful. Transfer permission does not erase those findings or claim local acceptance.\n") +
                                string.Join("\n", target.Configuration.ReferenceAssignmentErrors.Select(e => e.Key + ": " + e.Value));
                        captured.Add((context, target.Display, description, [.. blockers], factor, target.Configuration.ReferenceFactorTransfer is not null));
                        // The signature hashes the stored Original configuration, not the edited
                        // clone.
                        reference.TryAdd(context.ContextSha256, (target.Sample, target.Original, ScientificReliability.Hash(target.Original)));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                    {
                        // Even metadata verification failures are reported as local
                        // choices. They cannot hide or block another valid resin/ramp.
                        captured.Add((null, target.Display,
                            ReferenceText.Pick("Metadatos no verificables; no seleccionable.",
                                "Metadata cannot be verified; not selectable."),
                            [ex.Message], null, target.Configuration.ReferenceFactorTransfer is not null));
                    }
                }
                // Every source gets the full target list. CheckTarget runs only for targets whose
                // context was captured, and its differences are appended to the description. Its
                // blockers are merged with the local ones and duplicates removed.
                var choices = sources.Select(source => new ReferenceFactorTransferSourceChoice(source,
                    $"TTMS · exp. {TransferRange(source.Context)} · {source.SourceRevisionId:N}",
                    DescribeTransferSource(source),
                    [.. captured.Select(target =>
                    {
                        var compatibility = target.Target is null ? null : ReferenceFactorTransfer.CheckTarget(source, target.Target);
                        return new ReferenceFactorTransferTargetChoice(target.Target!, target.Id,
                            target.Description + (compatibility is null ? ""
                                : "\n" + ReferenceText.Pick("Diferencias registradas: ", "Recorded differences: ") + string.Join("; ", compatibility.Differences)),
                            target.Blockers.Concat(compatibility?.Blockers ?? []).Distinct().ToArray())
                        { ThermalFactor = target.ThermalFactor, ExistingTransfer = target.ExistingTransfer };
                    })])).ToArray();
                // A notice is produced only when no source was loadable, followed by any recorded
                // load failures.
                return new ResinReferenceFactorTransferPreparation
                {
                    Owner = owner,
                    EditorStamp = stamp,
                    Choices = choices,
                    Targets = reference,
                    Notice = choices.Length == 0 ? ReferenceText.Pick(
                        "No hay una fuente TTMS local aceptada y archivada verificable de esta misma muestra/carpeta/procesado. Una copia en otra carpeta NO es la misma fuente. Abra «Confirmar y archivar TTMS de esta rampa» en la rampa admisible: confirme identidad/Rh y archive sólo la referencia, sin ILT ni mapas. También puede revisar los puntos locales o decidir explícitamente trabajar sin patrón. No se reutiliza una mera propuesta ni una calibración transferida.",
                        "No verifiable accepted archived local TTMS source exists for this exact sample/root/processing. A copy in another folder is NOT the same source. Open 'Confirm and archive this ramp's TTMS' in the admissible ramp: confirm identity/Rh and archive the reference only, without ILT or maps. Alternatively review local points or explicitly choose no-standard mode. A mere proposal or transferred calibration is not reused.") +
                        (load.Count == 0 ? "" : "\n" + string.Join("\n", load)) : ""
                };
            }, ct);
            // Reference comparison detects a swapped project; the stamp detects a changed
            // selection. Either way the prepared result is thrown away.
            if (!ReferenceEquals(_project, owner) || stamp != TransferEditorStamp())
                throw new InvalidOperationException(ReferenceText.Pick(
                    "El proyecto o la selección cambió durante la lectura. Abra de nuevo el permiso; no se ha cambiado nada.",
                    "The project or selection changed during reading. Open permission again; nothing was changed."));
            StatusText = preparation.Choices.Count > 0
                ? ReferenceText.Pick("Fuentes TTMS leídas · permiso pendiente", "TTMS sources read · permission pending")
                : ReferenceText.Pick("Lectura terminada · no hay fuente TTMS elegible", "Reading completed · no eligible TTMS source");
            // With choices, the detail reports their count; otherwise it shows the explanatory
            // notice.
            StatusDetail = preparation.Choices.Count > 0
                ? ReferenceText.Pick(
                    $"{preparation.Choices.Count} fuente(s) verificable(s). No se ha elegido ni aplicado ningún destino.",
                    $"{preparation.Choices.Count} verifiable source(s). No destination has been selected or applied.")
                : preparation.Notice;
            return preparation;
        }
        catch (OperationCanceledException)
        {
            // The status is updated before the cancellation is rethrown to the caller.
            StatusText = ReferenceText.Pick("Lectura de fuentes cancelada · sin cambios", "Source reading cancelled · no changes"); throw;
        }
        catch (Exception ex)
        {
            // Other failures are surfaced in the status fields and still rethrown.
            StatusText = ReferenceText.Pick("Lectura de fuentes terminada con aviso", "Source reading finished with a finding");
            StatusDetail = ex.Message; throw;
        }
        finally
        {
            // Runs on every exit path so a later operation can start and never sees a disposed
            // token source.
            IsBusy = false; _runCancellation?.Dispose(); _runCancellation = null;
        }
    }
}
