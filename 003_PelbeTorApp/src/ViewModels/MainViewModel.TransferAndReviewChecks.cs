/*
 * Checks that a prepared reference-factor transfer and a calculation-review target still match the
 * live editor and batch state, and builds small labels and filters for the main view model.
 * PreparedProjectChecked compares a preparation and draft with the current project, editor stamp,
 * chosen source and each destination, and throws InvalidOperationException with a bilingual
 * message at the first mismatch. ConfirmTransferDecisions turns each draft target into a decision.
 * CalculationReviewTargetCurrent and the context-key matchers compare values captured earlier with
 * the current selection, sample, peaks, references and batch rows.
 */
using System.Collections;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.Core;
using PelbeTor.App.Infrastructure;
using PelbeTor.DesktopUi;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Appends "identity: A, B" only when at least one reference is enabled and has a non-null
    /// Extraction. With none, nothing is added.
    /// </summary>
    private static void ReferenceSourcesDescription(List<string> affected, string identity, IEnumerable<ReferenceSelection> references)
    {
        var names = references.Where(r => r.Enabled && r.Extraction != null).Select(r => r.Label).ToArray();
        if (names.Length > 0) affected.Add(identity + ": " + string.Join(", ", names));
    }

    /// <summary>
    /// A row qualifies when enabled; with currentResinOnly set, its DataRoot must also pass
    /// SameResin against the current DataRoot.
    /// </summary>
    private bool IsRunTarget(BatchSample r, bool currentResinOnly)
    {
        return r.Enabled && (!currentResinOnly || SameResin(r.DataRoot, DataRoot));
    }

    private void PreparedProjectChecked(ResinReferenceFactorTransferPreparation prepared, ReferenceFactorTransferDraft draft)
    {
        // Throws if the project or editor stamp differs from the preparation, the draft source
        // hash is not among the prepared choices, there are no targets, or a SampleId repeats. For
        // example, three targets with two distinct ids give 2 != 3.
        if (_project != prepared.Owner || TransferEditorStamp() != prepared.EditorStamp || !prepared.Choices.Any(c => c.Source.SourceSha256 == draft.Source.SourceSha256) || draft.Targets.Length == 0 || draft.Targets.Select(t => t.SampleId).Distinct().Count() != draft.Targets.Length)
            throw new InvalidOperationException(ReferenceText.Pick("El proyecto, fuente o destinos cambiaron. Abra de nuevo el permiso; no se aplica nada.", "The project, source or destinations changed. Open permission again; nothing is applied."));
        foreach (var target in draft.Targets)
        {
            // The planned configuration's hash must still equal its snapshot hash, so edits made
            // after preparation are rejected.
            if (!prepared.Targets.TryGetValue(target.ContextSha256, out var planned) || ScientificReliability.Hash(planned.Configuration) != planned.SampleSnapshotSha256) throw new InvalidOperationException(ReferenceText.Pick("Un destino no es elegible o su configuración cambió. No se sustituye una referencia activa ni otro permiso.", "A destination is ineligible or its settings changed. An enabled reference or another permission is not replaced."));
            // A batch-row target must still be in BatchSamples and hold the same configuration
            // object. Otherwise the plan must point at the project's own sample.
            if (planned.Sample is { } preview)
            {
                if (!BatchSamples.Contains(preview) || !ReferenceEquals(preview.Configuration, planned.Configuration)) throw new InvalidOperationException(ReferenceText.Pick("Un destino no es elegible o su configuración cambió. No se sustituye una referencia activa ni otro permiso.", "A destination is ineligible or its settings changed. An enabled reference or another permission is not replaced."));
            }
            else if (!ReferenceEquals(_project.Sample, planned.Configuration)) throw new InvalidOperationException(ReferenceText.Pick("Un destino no es elegible o su configuración cambió. No se sustituye una referencia activa ni otro permiso.", "A destination is ineligible or its settings changed. An enabled reference or another permission is not replaced."));
            var configuration = planned.Configuration;
            // For the project's own sample, the editor's References are checked instead of the
            // configuration's list.
            IEnumerable<ReferenceSelection> references = ReferenceEquals(configuration, _project.Sample) ? References : configuration.References;
            // A destination that already has an enabled reference, a transfer or a
            // no-internal-reference decision is refused, so none of these is replaced.
            if (references.Any(r => r.Enabled) || configuration.ReferenceFactorTransfer != null || configuration.NoInternalReferenceDecision != null) throw new InvalidOperationException(ReferenceText.Pick("Un destino no es elegible o su configuración cambió. No se sustituye una referencia activa ni otro permiso.", "A destination is ineligible or its settings changed. An enabled reference or another permission is not replaced."));
            var sources = prepared.Choices.Single(c => c.Source.SourceSha256 == draft.Source.SourceSha256).Targets;
            // Exactly one blocker-free entry for this context must exist under the chosen source;
            // zero or two matches both throw.
            if (sources.Count(t => t.Context?.ContextSha256 == target.ContextSha256 && t.Blockers.Length == 0) != 1) throw new InvalidOperationException(ReferenceText.Pick("Un destino no es elegible o su configuración cambió. No se sustituye una referencia activa ni otro permiso.", "A destination is ineligible or its settings changed. An enabled reference or another permission is not replaced."));
        }
    }

    private static ReferenceFactorTransferDecision[] ConfirmTransferDecisions(ReferenceFactorTransferDraft draft, CancellationToken ct)
    {
        // Every target is confirmed with the same source, reason, acknowledgement, fixed
        // permission label and token. The result keeps draft.Targets order.
        return draft.Targets.Select(target => ReferenceFactorTransfer.Confirm(draft.Source, target, draft.Reason, "ResinDrareDex explicit editor permission", draft.Acknowledged, ct)).ToArray();
    }

    private static bool HasBatchId(BatchSample s, Guid id) => s.Id == id;

    /// <summary>
    /// True only when not busy and every captured object, the editor context key, peaks and
    /// references compared element by element, and the target row, its configuration and its
    /// non-null context key all still match.
    /// </summary>
    private bool CalculationReviewTargetCurrent(AnalysisProject expectedProject, BatchSample? expectedSelected, SampleConfiguration expectedSample, string? expectedEditorContext, PeakSelection[] expectedPeaks, ReferenceSelection[] expectedReferences, BatchSample target, SampleConfiguration targetConfiguration, string? expectedTargetContext)
    {
        return !IsBusy && ReferenceEquals(_project, expectedProject) && ReferenceEquals(_selectedBatchSample, expectedSelected) && ReferenceEquals(_project.Sample, expectedSample) &&
               expectedEditorContext == CalculationReviewContextKey(_project.Sample) &&
               Peaks.SequenceEqual(expectedPeaks) && References.SequenceEqual(expectedReferences) &&
               BatchSamples.Contains(target) && ReferenceEquals(target.Configuration, targetConfiguration) &&
               expectedTargetContext != null && expectedTargetContext == CalculationReviewContextKey(targetConfiguration);
    }

    private bool MatchesReviewContext(BatchSample row, string? contextKey)
    {
        // A null key never matches, even when the computed key is null.
        return contextKey != null && contextKey == CalculationReviewContextKey(row.Configuration);
    }

    private bool MatchesPlannedReview(BatchSample row, BatchSample planned, string? contextKey)
    {
        return row.Id == planned.Id && MatchesReviewContext(row, contextKey);
    }
}
