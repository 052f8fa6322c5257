/*
 * Assigns a reviewed, scanned peak as a reference on the current ramp, then tries to propagate it
 * to the other selected ramps, and also builds the text summary of saved mono-exponential fits.
 * Guard checks and a propagation check on a clone run first, then the current ramp's References
 * are replaced and the spectrum view moves to the peak. After that, each sibling is scanned,
 * resolved, checked and applied one at a time, and a failure is recorded on that target only. The
 * project is saved before and after the loop, and IsBusy covers the propagation phase.
 */
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using PelbeTor.App.Views;
using System.Windows.Threading;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Every guard and the propagation check run before References is touched, so a throw or a
    /// false check leaves the current ramp unchanged.
    /// </summary>
    private async Task UsePeakAsReferenceAsync(ReferenceSelection reference, ReferenceScan scan)
    {
        if (IsBusy) throw new InvalidOperationException("Another operation is running.");
        SyncProjectCollections();
        if (_project.Sample.NoInternalReferenceDecision != null)
            throw new InvalidOperationException(ReferenceText.Pick(
                "Retire explícitamente la decisión sin patrón antes de asignar una referencia local.",
                "Explicitly remove the no-standard decision before assigning a local reference."));
        if (_project.Sample.ReferenceFactorTransfer != null)
            throw new InvalidOperationException(ReferenceText.Pick(
                "Esta rampa conserva un permiso de fTTMS transferido. Retírelo explícitamente antes de asignar una referencia local; no se sustituye automáticamente.",
                "This ramp retains a transferred fTTMS permission. Explicitly remove it before assigning a local reference; it is not replaced automatically."));
        reference.Review.Validate(_project.Sample, reference, true);
        // These values are captured into locals before the first await, so the batch loop uses
        // them even if the bound selection properties change while it runs.
        var scope = SelectionScopes[SelectionScopeIndex];
        var others = SelectionTargets().Where(t => t.Configuration != _project.Sample).ToArray();
        var profiles = DetectionProfiles().ToArray();
        var radius = PeakSearchRadiusPpm;
        var source = AnalysisRunner.Clone(_project.Sample);
        // A manual point selection is accepted only when no other ramp is targeted.
        if (reference.Extraction?.ManualSelection != null && others.Length > 0)
            throw new InvalidOperationException(ReferenceText.Pick(
                "La selección manual de puntos está ligada a esta rampa. Elija el alcance «Solo esta rampa»; cada destino debe proponer y revisar sus propios puntos.",
                "The manual point selection is bound to this ramp. Choose «This ramp only» scope; every destination must propose and review its own points."));
        // Peaks within 5 spectrum points count as a clash: a reference at index 200 is rejected if
        // an enabled analyte peak sits anywhere from 195 to 205.
        if (Peaks.Any(p => p.Enabled && !p.IsReference && Math.Abs(p.SpectrumIndex - reference.SpectrumIndex) <= 5))
            throw new InvalidOperationException(ReferenceText.Pick(
                "La señal ahora coincide con un pico de muestra. Repita el reconocimiento.",
                "The signal now overlaps an analyte peak. Rescan."));
        // An enabled reference with the same Target is replaced at the end, and its primary flag
        // is inherited below when no primary is requested explicitly.
        var existing = References.FirstOrDefault(r => r.Enabled && r.Target == reference.Target);
        // A reference with the same Id is excluded from this check, so re-confirming the same
        // reference at its own point is not blocked.
        if (References.Any(r => r.Enabled && r.Id != reference.Id &&
            Math.Abs(r.SpectrumIndex - reference.SpectrumIndex) <= 5))
            throw new InvalidOperationException(ReferenceText.Pick(
                "Ese punto ya es otra referencia. Revise la identidad antes de sustituirla.",
                "That point is already another reference. Review its identity before replacing it."));
        // The check runs on a copy of the sample whose References list holds only a copy of this
        // reference; a false result returns before any state changes.
        var candidateCurrent = AnalysisRunner.Clone(source);
        candidateCurrent.References = new List<ReferenceSelection>(1)
        {
            AnalysisRunner.Clone(reference)
        };
        bool propagationChecked = await EvaluateReferencePropagationAsync(candidateCurrent, CancellationToken.None);
        if (!propagationChecked) return;
        // An explicit RequestedPrimary wins; otherwise the replaced reference's flag is kept;
        // otherwise it becomes primary only when no enabled primary exists, so the first reference
        // on an empty ramp becomes primary.
        reference.IsPrimary = reference.Review.RequestedPrimary ??
            (existing?.IsPrimary ?? !References.Any(r => r.Enabled && r.IsPrimary));
        // Every other enabled reference is demoted, including the one about to be removed, so at
        // most one primary remains among those handled here.
        if (reference.IsPrimary)
            foreach (var old in References.Where(r => r.Enabled && r != reference)) old.IsPrimary = false;
        if (existing != null) References.Remove(existing);
        References.Add(reference);
        SelectedReference = reference;
        _spectrum = scan.Spectrum;
        _project.Sample.PreviewExperiment = scan.Spectrum.ExperimentNumber;
        SelectedExperiment = Experiments.FirstOrDefault(e => e.ExperimentNumber == scan.Spectrum.ExperimentNumber);
        OnPropertyChanged(nameof(SpectrumPpm));
        OnPropertyChanged(nameof(SpectrumIntensity));
        // SpectrumIndex is treated as one-based, so index 1 maps to element 0 of the intensity
        // array.
        SetSpectrumCursor(reference.SpectrumIndex - 1, reference.Ppm, scan.Spectrum.Intensity[reference.SpectrumIndex - 1]);
        SpectrumUpdated?.Invoke(this, EventArgs.Empty);
        SyncProjectCollections();
        NotifyRampContext();
        NotifyExplicitReferenceResolved(reference);
        AddAuditFeed("reference.assistant.confirmed",
            $"{RampIdentity}; {reference.Label}; {reference.Ppm:0.0000} ppm; Rh={reference.KnownRadiusAngstrom:0.###} Å; {reference.Review.ConfirmedIdentityAndConditions}");
        // IsBusy is raised only now, after the current ramp is committed, so a sibling failure
        // cannot undo the local assignment.
        IsBusy = true;
        // Starts at 1 because the current ramp already counts as assigned, matching the
        // denominator others.Length + 1.
        int updated = 1;
        var warnings = new List<string>();
        try
        {
            // The first save records every sibling as pending under this label before any scan; a
            // failed target overwrites the entry with its exception message.
            foreach (var sibling in others)
            {
                sibling.Configuration.ReferenceAssignmentErrors[reference.Label] =
                    ReferenceText.Pick("Propagación solicitada pendiente de comprobar.", "Requested propagation awaiting checks.");
            }
            await SaveProjectIfKnownAsync(CancellationToken.None);
            foreach (var target in others)
            {
                StatusText = ReferenceText.Pick("Reconociendo referencia en el lote", "Recognizing reference across batch");
                StatusDetail = target.Display;
                try
                {
                    // The scan runs on a clone on the thread pool, so target.Configuration is
                    // untouched until Apply.
                    var config = AnalysisRunner.Clone(target.Configuration);
                    var targetScan = await Task.Run(() => AnalysisRunner.ScanReferences(
                        config, profiles, radius, CancellationToken.None));
                    var resolved = ReferencePropagation.Resolve(
                        targetScan, reference, radius, scope, source);
                    // Validate the complete target model before mutating the
                    // underlying batch object; a thrown invariant must leave
                    // none of its current configuration modified.
                    CheckFreshReferenceDestination(targetScan, resolved, radius);
                    // Apply is the only step here that mutates the batch object, and it runs only
                    // after the full check has passed.
                    ReferencePropagation.Apply(target.Configuration, resolved);
                    target.Status = ReferenceText.Pick(
                        "Referencia propagada y comprobada", "Reference propagated and checked");
                    updated++;
                    AddAuditFeed("reference.assistant.propagated", $"{target.Display}; {resolved.Label}; {resolved.Ppm:0.0000} ppm; origin: {scan.Context}; scope: {scope}");
                    if (resolved.Review?.HasLimitedAttenuation == true) AddAuditFeed("reference.limited-attenuation", $"{target.Display}: {resolved.CalibrationWarning}");
                }
                catch (Exception exception)
                {
                    target.Configuration.ReferenceAssignmentErrors[reference.Label] = exception.Message;
                    target.Status = ReferenceText.Pick(
                        "Referencia pendiente · cálculo bloqueado", "Reference pending · calculation blocked");
                    warnings.Add($"{target.Display}: {exception.Message}");
                    AddAuditFeed("reference.assistant.propagation-failed", warnings[^1]);
                }
                // This runs for successful and failed targets alike.
                target.RefreshPreparation();
            }
            NotifyRampContext();
            await SaveProjectIfKnownAsync(CancellationToken.None);
            StatusText = ReferenceText.Pick(
                $"{reference.Label}: {updated}/{others.Length + 1} rampas asignadas; {warnings.Count} pendientes",
                $"{reference.Label}: {updated}/{others.Length + 1} ramps assigned; {warnings.Count} pending");
            // With no warnings, the detail gives the generic recalculation note; otherwise it
            // lists one line per failed target.
            StatusDetail = warnings.Count == 0
                ? ReferenceText.Pick(
                    "Cada rampa conserva su pico y evidencia propios. Recalcule para actualizar resultados e informes; no se han modificado los anteriores.",
                    "Each ramp retains its own peak and evidence. Recalculate to update results and reports; previous results are unchanged.")
                : string.Join("\n", warnings);
            // Counts enabled references with limited attenuation across all sibling references, of
            // any label, plus the new reference; the current ramp's other references are not
            // counted. Two siblings with one flagged reference each plus a flagged new reference
            // give 3.
            int limited = others
                .SelectMany(t => t.Configuration.References)
                .Append(reference)
                .Count(r => r.Enabled && r.Review?.HasLimitedAttenuation == true);
            // The warning is prepended, so any failure list stays after it.
            if (limited > 0)
                StatusDetail = ReferenceText.Pick(
                    $"{limited} referencias asignadas con atenuación limitada: revise el ajuste y el factor; asignación no equivale a calibración fiable. ",
                    $"{limited} references assigned with limited attenuation: review fit and factor; assignment does not imply reliable calibration. ") + StatusDetail;
        }
        finally { IsBusy = false; }
    }

    private sealed partial class MonoexponentialSummaryText
    {
        /// <summary>
        /// Returns an empty string when there is no view or no entries; otherwise it builds the
        /// text from a header, optional per-group figures, an unverified-source note and a fixed
        /// disclaimer.
        /// </summary>
        internal string Describe(SavedMonoexponentialView view, bool selected)
        {
            if (view == null || view.Entries.Count == 0) return "";
            // Only entries with CanAggregate are counted in the header, so this number can be
            // lower than Entries.Count.
            int aggregated = view.Entries.Count(r => r.CanAggregate);
            string text = Pick(
                $"Ajuste monoexponencial independiente · {aggregated} estimaciones guardadas, en {view.Summary.Rows.Count} grupo(s). No sustituye a Mn/Mw ni al promedio del mapa.",
                $"Independent mono-exponential fit · {aggregated} saved estimates in {view.Summary.Rows.Count} group(s). Not a substitute for Mn/Mw or the map average.");
            // When selected, each summary row appends the values in summary columns 3, 4 and 5;
            // the Spanish text passes them through FormatSpanish, while the English text uses the
            // raw cell values.
            if (selected)
            {
                foreach (var group in view.Summary.Rows)
                {
                    text += Pick(
                        $" D medido = {FormatSpanish(group[SavedMonoexponentialResults.SummaryColumns[3]])}; D corregido = {FormatSpanish(group[SavedMonoexponentialResults.SummaryColumns[4]])} (10⁻⁹ m²/s); media de M(D central) = {FormatSpanish(group[SavedMonoexponentialResults.SummaryColumns[5]])} Da.",
                        $" Measured D = {group[SavedMonoexponentialResults.SummaryColumns[3]]}; corrected D = {group[SavedMonoexponentialResults.SummaryColumns[4]]} (10⁻⁹ m²/s); mean M(central D) = {group[SavedMonoexponentialResults.SummaryColumns[5]]} Da.");
                }
            }
            // Entries without SourceVerified produce a note that they are left out of the means;
            // no note appears when the count is zero.
            int unverified = view.Entries.Count(r => !r.SourceVerified);
            if (unverified > 0)
                text += Pick(
                    $" {unverified} fuentes no verificadas: no se usan en estas medias.",
                    $" {unverified} unverified sources are not used in these means.");
            // The disclaimer is appended in every non-empty case.
            return text + Pick(
                " ± es DE descriptiva entre señales, no incertidumbre. R², ruido, censura y convección requieren revisión.",
                " ± is descriptive between-signal SD, not uncertainty. R², noise, censoring and convection require review.");
        }
    }
}
