/*
 * Registers and verifies TTMS source archives for the current project, and builds a snapshot of
 * one selected ramp signal for the method-comparison workbench. The two archive entry points share
 * the busy flag, `_runCancellation` and the status texts. Each captures the owning project and the
 * editor stamp, does the slow work off the UI thread or asynchronously, and rechecks both before
 * touching the project, so edits made meanwhile stop the archive from being linked. The workbench
 * path fingerprints the raw input manifest before and after native preparation. It then hands the
 * prepared spectra to `ExtractWorkbenchSignal`, which slices one intensity per acquisition plus a
 * local spectral region.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelbeTor.App.Infrastructure;
using PelbeTor.App.Services;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Loads an existing archive against a clone of the current sample and registers it only if
        /// the same project is still open with an unchanged editor stamp. On cancellation or
        /// failure it sets the status and rethrows, so callers must handle the exception.
        /// </summary>
        public async Task<ReferenceFactorTransferSource> RegisterTtmsSourceArchiveAsync(ReferenceInputHash artifact, CancellationToken ct = default)
        {
            if (IsBusy)
                throw new InvalidOperationException(ReferenceText.Pick("Espere a la operación actual.", "Wait for the current operation."));
            // Owner, stamp and a sample clone are captured before any await so the background load
            // reads a fixed copy, and the later comparison can detect edits made while it ran.
            var owner = _project;
            var stamp = TransferEditorStamp();
            var sample = AnalysisRunner.Clone(_project.Sample);
            // Links the caller's token and publishes the source in `_runCancellation`, so either
            // the caller or a view-model cancel can stop the load; `using` disposes it when the
            // method exits.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _runCancellation = cancellation;
            var token = cancellation.Token;
            IsBusy = true;
            StatusText = ReferenceText.Pick("Verificando archivo TTMS · sin aplicar", "Verifying TTMS archive · not applying");
            try
            {
                var source = await Task.Run(() => ResinTtmsSourceArchiveService.Load(artifact, owner.ProjectId, sample, token), token);
                // A cancel that arrives after `Load` has returned still aborts here, before
                // anything is registered.
                token.ThrowIfCancellationRequested();
                if (!ReferenceEquals(owner, _project) || stamp != TransferEditorStamp())
                    throw new InvalidOperationException("The editor changed; the archive was not registered.");
                RegisterVerifiedTtmsArchive(artifact, source);
                return source;
            }
            catch (OperationCanceledException)
            {
                StatusText = ReferenceText.Pick("Lectura TTMS cancelada · sin cambios", "TTMS reading cancelled · no changes");
                throw;
            }
            catch (Exception ex)
            {
                StatusText = ReferenceText.Pick("Archivo TTMS no registrado · requiere revisión", "TTMS archive not registered · review required");
                StatusDetail = ex.Message;
                throw;
            }
            finally
            {
                // Clears the shared field only if it still holds this run's source, so a source
                // set by a different operation is not overwritten.
                if (ReferenceEquals(_runCancellation, cancellation))
                    _runCancellation = null;
                IsBusy = false;
            }
        }

        /// <summary>
        /// Adds the artifact to the project's archive list at most once, matching on
        /// case-insensitive path plus SHA-256. The audit entry, recovery mark and status are still
        /// written when the entry already exists.
        /// </summary>
        private void RegisterVerifiedTtmsArchive(ReferenceInputHash artifact, ReferenceFactorTransferSource source)
        {
            _project.ReferenceSourceArchives ??= new List<ReferenceInputHash>();
            // Example: "A.zip" and "a.zip" with the same hash count as one entry, while the same
            // path with a new hash is added as a second entry.
            if (!_project.ReferenceSourceArchives.Any(p => p.Path.Equals(artifact.Path, StringComparison.OrdinalIgnoreCase) && p.Sha256 == artifact.Sha256))
                _project.ReferenceSourceArchives.Add(artifact);
            AddAuditFeed("reference.ttms-source.archived", artifact.Path + "; SHA256=" + artifact.Sha256 + "; " + DescribeTransferSource(source));
            MarkRecoveryDirty();
            NotifyRampContext();
            StatusText = ReferenceText.Pick("Fuente TTMS archivada y verificada · sin ILT ni mapas", "TTMS source archived and verified · no ILT or maps");
            StatusDetail = DescribeTransferSource(source) + ReferenceText.Pick(
                "\nSólo se añade una fuente local al proyecto. Guarde una revisión del proyecto para conservar su enlace. No se ha transferido ningún factor ni cambiado la receta de inversión.",
                "\nOnly a local source was added to the project. Save a project revision to retain its link. No factor was transferred and the inversion recipe was not changed.");
        }

        /// <summary>
        /// Writes a new standalone archive from a prepared TTMS reference. Only if the project and
        /// stamp still match the preparation does it copy the reviewed extraction and review into
        /// the live TTMS reference row and register the archive.
        /// </summary>
        public async Task<ResinTtmsArchiveResult> ArchivePreparedTtmsSourceAsync(ResinTtmsEditorArchivePreparation prepared, string newDirectory, string reason, bool acknowledged)
        {
            if (IsBusy)
                throw new InvalidOperationException("Another operation is running.");
            if (!ReferenceEquals(_project, prepared.Owner) || TransferEditorStamp() != prepared.EditorStamp)
                throw new InvalidOperationException(ReferenceText.Pick("La configuración cambió. No se archiva; prepare de nuevo el TTMS.", "Settings changed. Nothing is archived; prepare TTMS again."));
            // This source is not linked to any caller token, so only a cancel through
            // `_runCancellation` stops the archive write.
            _runCancellation = new CancellationTokenSource();
            var token = _runCancellation.Token;
            IsBusy = true;
            StatusText = ReferenceText.Pick("Archivando sólo la fuente TTMS…", "Archiving the TTMS source only…");
            try
            {
                var result = await ResinTtmsSourceArchiveService.ArchiveAsync(prepared.ReferenceOnly, newDirectory, reason, "ResinDrareDex explicit local TTMS archive · " + Environment.UserName, acknowledged, token);
                // By this point the archive is already on disk, so a stamp mismatch leaves it as a
                // standalone archive that is not linked to the project.
                if (!ReferenceEquals(_project, prepared.Owner) || TransferEditorStamp() != prepared.EditorStamp)
                    throw new InvalidOperationException(ReferenceText.Pick("El editor cambió. El archivo independiente se conserva, pero no se enlaza al proyecto.", "The editor changed. The standalone archive is retained, but it is not linked to the project."));
                var reviewed = prepared.ReferenceOnly.Reference;
                // `Single` throws when no TTMS row, or more than one, matches the spectrum index
                // and exact ppm. That exception reaches the general catch after the archive has
                // been written.
                var target = References.Single(r => r.Label.Equals("TTMS", StringComparison.OrdinalIgnoreCase) && r.SpectrumIndex == reviewed.SpectrumIndex && r.Ppm == reviewed.Ppm);
                // Clones keep the live reference from sharing extraction and review objects with
                // the prepared copy.
                target.Extraction = AnalysisRunner.Clone(reviewed.Extraction);
                target.Review = AnalysisRunner.Clone(reviewed.Review);
                target.RefreshPresentation();
                // Project collections are synced after the row edit and before registration, so
                // the recovery state marked during registration includes the new values.
                SyncProjectCollections();
                RegisterVerifiedTtmsArchive(result.Artifact, result.Source);
                return result;
            }
            catch (OperationCanceledException)
            {
                StatusText = ReferenceText.Pick("Archivo TTMS cancelado · sin permiso transferido", "TTMS archiving cancelled · no transfer permission");
                throw;
            }
            catch (Exception ex)
            {
                StatusText = ReferenceText.Pick("No se ha enlazado una nueva fuente TTMS", "No new TTMS source was linked");
                StatusDetail = ex.Message;
                throw;
            }
            finally
            {
                // Unlike the load path, this disposes and clears whatever source the field
                // currently holds, without checking that it belongs to this run.
                IsBusy = false;
                _runCancellation?.Dispose();
                _runCancellation = null;
            }
        }

        /// <summary>
        /// Loads every registered archive against the edited sample. A failing archive is recorded
        /// in `unavailable` as "file: message" and skipped, while cancellation and out-of-memory
        /// still propagate.
        /// </summary>
        private static ReferenceFactorTransferSource[] LoadRegisteredTtmsSources(AnalysisProject owner, SampleConfiguration edited, CancellationToken ct, List<string> unavailable)
        {
            var sources = new List<ReferenceFactorTransferSource>();
            // A null archive list is treated as empty, giving an empty result.
            foreach (var archive in owner.ReferenceSourceArchives ?? new List<ReferenceInputHash>())
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    sources.Add(ResinTtmsSourceArchiveService.Load(archive, owner.ProjectId, edited, ct));
                }
                catch (Exception ex) when (ex is not OperationCanceledException && ex is not OutOfMemoryException)
                {
                    unavailable.Add(Path.GetFileName(archive.Path) + ": " + ex.Message);
                }
            }
            // Keeps the first source for each artifact SHA-256, so two registered entries with the
            // same content yield one source.
            return sources.DistinctBy(s => s.SourceArtifact.Sha256).ToArray();
        }

        /// <summary>
        /// Returns a snapshot with no signal when no enabled peak is selected. Otherwise it
        /// validates the run, prepares spectra natively, verifies that inputs and configuration did
        /// not change during the work, and returns the extracted signal with a diffusion axis and a
        /// later source check.
        /// </summary>
        public async Task<WorkbenchSelectionSnapshot> CreateWorkbenchSelectionAsync(CancellationToken ct = default)
        {
            if (IsBusy)
                throw new InvalidOperationException(ReferenceText.Pick("Espere al cálculo actual.", "Wait for the current calculation."));
            var context = CreateScientificHelpContext();
            // This configuration key is compared against `ScientificContextFingerprint` after the
            // awaits to detect parameter edits made meanwhile.
            var captured = ScientificHelpEngine.ConfigurationKey(context.Sample, context.Settings);
            var snapshot = CreateDosySnapshot(false);
            var peak = SelectedPeak;
            var selected = peak is not null && peak.Enabled ? AnalysisRunner.Clone(peak) : null;
            if (selected is null)
                return new WorkbenchSelectionSnapshot(null, AnalysisRunner.Clone(snapshot.Settings), captured, ReferenceText.Pick(
                    "Sin señal seleccionada: seleccione una señal de la rampa para comparar métodos. Los estudios documentados siguen disponibles; no se inventa una atenuación.",
                    "No selected signal: select a ramp signal to compare methods. Documented studies remain available; no attenuation is fabricated."));
            // The selected peak must match an enabled peak in the snapshot on spectrum index,
            // exact ppm and label.
            if (!snapshot.Sample.Peaks.Any(p => p.Enabled && p.SpectrumIndex == selected.SpectrumIndex && p.Ppm == selected.Ppm && p.Label == selected.Label))
                throw new InvalidOperationException(ReferenceText.Pick("La selección no pertenece a esta rampa.", "The selection does not belong to this ramp."));
            AnalysisRunner.Validate(snapshot, true);
            var numbers = PelbeTor.Core.ExperimentExpression.Parse(snapshot.Sample.ExperimentExpression);
            var trace = new TraceabilityService();
            // The manifest is fingerprinted before and after the native preparation, so a file
            // modified during reading is rejected rather than mixed into the signal.
            var before = await trace.CreateInputManifestAsync(snapshot.Sample.DataRoot, numbers, snapshot.Sample.ProcessNumber, ct);
            var sourceHash = Fingerprint(before);
            var job = AnalysisRunner.CreateJob(snapshot, new RunRecord { RunId = Guid.NewGuid() });
            var prepared = await Task.Run(() => new NativeAnalysisService().Compute(snapshot, job, null, ct, true, null), ct);
            var after = await trace.CreateInputManifestAsync(snapshot.Sample.DataRoot, numbers, snapshot.Sample.ProcessNumber, ct);
            if (sourceHash != Fingerprint(after))
                throw new InvalidOperationException(ReferenceText.Pick("Los originales cambiaron durante la lectura. Repita la preparación.", "Original files changed during reading. Repeat preparation."));
            if (captured != ScientificContextFingerprint)
                throw new InvalidOperationException(ReferenceText.Pick("La adquisición o los parámetros cambiaron. Vuelva a abrir el laboratorio.", "Acquisition or parameters changed. Reopen the workbench."));
            var signal = ExtractWorkbenchSignal(prepared, selected, snapshot.Settings, sourceHash, context.Identity + " · " + selected.Label + " · input SHA-256 " + sourceHash);
            var settings = AnalysisRunner.Clone(snapshot.Settings);
            // `Axis` values are multiplied by `BaseCoefficient`, and the first and last elements
            // become the diffusion bounds. Example: values 0.5 to 2 with a coefficient of 1e-9
            // give a range of 5e-10 to 2e-9.
            var axis = InversionSettings.Axis(settings, prepared.BaseCoefficient, prepared.BaseCoefficient * signal.ReferenceFactor * signal.TemperatureFactor)
                .Select(v => v * prepared.BaseCoefficient)
                .ToArray();
            settings.InversionAxisMode = "diffusion";
            settings.MinimumDiffusion = axis[0];
            settings.MaximumDiffusion = axis[^1];
            return new WorkbenchSelectionSnapshot(signal, settings, captured, ReferenceText.Pick(
                "Señal original y política de extracción guardada. Preparación nativa compartida, sin inversión ni corrección de convección nueva. Esta revisión no sustituye un resultado de control/flujo ya guardado. Rh usa la viscosidad histórica del protocolo, no una viscosidad de la resina medida.",
                "Original signal and saved extraction policy. Shared native preparation, no inversion or new convection correction. This review does not replace a saved control/flow result. Rh uses the protocol's historical viscosity, not a measured resin-solution viscosity."))
            {
                OriginalContentHash = TraceabilityService.ContentFingerprint(before),
                ValidateSource = async token =>
                {
                    // Runs later, when the review is attached, with that caller's token. It
                    // rebuilds the manifest from the captured root, numbers and process number and
                    // compares it with the original fingerprint.
                    var latest = await trace.CreateInputManifestAsync(snapshot.Sample.DataRoot, numbers, snapshot.Sample.ProcessNumber, token);
                    if (sourceHash != Fingerprint(latest))
                        throw new InvalidOperationException(ReferenceText.Pick(
                            "Los originales cambiaron después de abrir la revisión. No se incorpora al informe; vuelva a preparar la señal.",
                            "Original files changed after opening this review. It cannot be attached to the report; prepare the signal again."));
                }
            };

            // Local helper so the before, after and later checks all use the same content
            // fingerprint.
            static string Fingerprint(DatasetManifest manifest) => TraceabilityService.ContentFingerprint(manifest);
        }

        /// <summary>
        /// Requires at least six spectra that all share the first spectrum's ppm axis and have
        /// finite positive intensity scales. The selected point must sit within 0.51 of the axis
        /// spacing from the selected ppm.
        /// </summary>
        public static WorkbenchSignal ExtractWorkbenchSignal(NativeRunState prepared, PeakSelection selected, AnalysisSettings settings, string sourceHash, string provenance)
        {
            var spectra = prepared.LoadedSpectra ?? throw new InvalidOperationException("Native calibration did not retain original spectra.");
            if (spectra.Length < 6)
                throw new InvalidOperationException("Scientific reliability requires at least six acquisitions.");
            var ppm = spectra[0].Ppm;
            // `SpectrumIndex` is 1-based here and is converted to a 0-based point on the ppm axis.
            // Example: with 0.001 ppm spacing, a ppm difference above 0.00051 is rejected.
            var index = selected.SpectrumIndex - 1;
            if (index < 0 || index >= ppm.Length || ppm.Length < 2 || !double.IsFinite(selected.Ppm)
                || Math.Abs(ppm[index] - selected.Ppm) > Math.Abs(ppm[1] - ppm[0]) * 0.51
                || spectra.Any(s => s.Ppm.Length != ppm.Length || s.Intensity.Length != ppm.Length || !s.Ppm.AsSpan().SequenceEqual(ppm)
                    || !double.IsFinite(s.ProcessedIntensityScale) || s.ProcessedIntensityScale <= 0))
                throw new InvalidOperationException("Selected signal/index does not match the actual processed spectra.");
            if (settings.PeakExtractionMode is not ("point" or "max") || settings.PeakHalfWindowPoints < 0)
                throw new InvalidOperationException("Review the saved peak extraction policy.");
            // "point" reads a single point, while "max" takes the maximum over a window clamped to
            // the axis. Example: index 10 with half-window 4 gives lo 6 and hi 14, so nine points
            // per spectrum.
            var halfWindow = settings.PeakExtractionMode == "point" ? 0 : Math.Min(settings.PeakHalfWindowPoints, ppm.Length - 1);
            var lo = Math.Max(0, index - halfWindow);
            var hi = Math.Min(ppm.Length - 1, index + halfWindow);
            // Each acquisition contributes one value, the window maximum multiplied by that
            // spectrum's processed intensity scale.
            var intensities = spectra.Select(s => s.Intensity.Skip(lo).Take(hi - lo + 1).Max() * s.ProcessedIntensityScale).ToArray();
            // Gradients come from stored b-values when present; otherwise they are rebuilt from X
            // as x·1e9/BaseCoefficient. The coefficient is checked next, before any of these
            // values is used.
            var gradients = prepared.BValues?.ToArray() ?? prepared.X.Select(x => x * 1e9 / prepared.BaseCoefficient).ToArray();
            if (!double.IsFinite(prepared.BaseCoefficient) || prepared.BaseCoefficient <= 0)
                throw new InvalidOperationException("Invalid shared encoding coefficient.");
            // The linked region spans up to 256 points, from index−127 to index+128, clipped at
            // the axis ends. Example: index 50 gives points 0 to 178.
            var first = Math.Max(0, index - 127);
            var last = Math.Min(ppm.Length - 1, index + 128);
            var ids = Enumerable.Range(first, last - first + 1).ToArray();
            var region = new WorkbenchSpectralRegion(
                ids.Select(i => ppm[i]).ToArray(),
                spectra.Select(s => ids.Select(i => s.Intensity[i] * s.ProcessedIntensityScale).ToArray()).ToArray(),
                sourceHash,
                "Original signed, NC_PROC-restored local coordinates; not a b=0/qNMR validation. "
                + $"Extraction policy {settings.PeakExtractionMode}, indices {lo + 1}–{hi + 1}; linked region {first + 1}–{last + 1}.");
            // Viscosity is kept only when it is positive and finite and was recorded within 0.5 K
            // of the prepared output temperature. Example: 298.15 K against 298.9 K differ by 0.75
            // K, so viscosity becomes null.
            double? viscosity = NativeAnalysisService.Read(prepared.Calibration, "ViscosityPaS");
            var viscosityTemperature = NativeAnalysisService.Read(prepared.Calibration, "ViscosityTemperatureK");
            if (!(viscosity > 0) || !double.IsFinite(viscosity.Value) || !double.IsFinite(viscosityTemperature)
                || Math.Abs(viscosityTemperature - prepared.Temperature.OutputK) > 0.5)
                viscosity = null;
            // The provenance records the extraction mode and the matched ppm in round-trip
            // invariant format.
            var signal = new WorkbenchSignal(gradients, intensities, prepared.ReferenceFactor, prepared.Temperature.Factor, prepared.Temperature.OutputK, viscosity,
                provenance + " · extraction=" + settings.PeakExtractionMode + " · ppm=" + ppm[index].ToString("R", CultureInfo.InvariantCulture), ppm[index])
            {
                SpectralRegion = region
            };
            // The signal validates itself before it is returned, so callers never receive an
            // unchecked signal.
            signal.Validate();
            return signal;
        }
    }
}
