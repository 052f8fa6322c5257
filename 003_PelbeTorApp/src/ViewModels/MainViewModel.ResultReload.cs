/*
 * Reloads a finished result run and the batch folders that contain it after a calibration change,
 * then points the view model's result state at the reloaded data and refreshes status text and
 * command availability. Everything is loaded and validated into locals first and only assigned to
 * fields afterwards. A second method reviews a calculation ramp and then checks that the selection
 * did not change while that happened. Small records supply display text for the language,
 * calibration-method and reference-radius pickers.
 */
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using PelbeTor.App.Infrastructure;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Fails at once if another operation holds IsBusy, rather than waiting; the finally block
    /// clears the flag on both success and exceptions.
    /// </summary>
    private async Task FinishCalibrationMutationAsync(ComponentRevisionUpdate? update)
    {
        if (IsBusy) throw new InvalidOperationException(UiText.T("Espere a que termine el análisis antes de actualizar resultados."));
        IsBusy = true;
        try
        {
            // A null update skips persisting membership and falls back to the current run's output
            // directory.
            if (update?.PersistMembership == true)
            {
                _ = await ImportSummaryMembershipAsync(update.OriginalDirectories, overwrite: true);
                await SaveProjectIfKnownAsync(CancellationToken.None);
            }
            var selectedDirectory = update?.SelectedDirectory ?? _resultRun?.OutputDirectory;
            // These start as the current state, so a throw during loading or validation leaves the
            // displayed results unchanged.
            AnalysisProject? product = _resultProject;
            RunRecord? run = _resultRun;
            ResultBundle results = _results;
            if (selectedDirectory is not null)
            {
                // A snapshot file must exist in the normalised directory; without it the reload
                // aborts before any field changes.
                selectedDirectory = ComponentRevisionService.OriginalDirectory(selectedDirectory);
                string snapshot = Path.Combine(selectedDirectory, "project_snapshot.resinatonce.json");
                if (!File.Exists(snapshot)) throw new FileNotFoundException("Missing result project snapshot.", snapshot);
                product = await new ProjectStore().LoadAsync(snapshot);
                var origin = product.ControlMolecularOrigin;
                if (origin is not null)
                    await Task.Run(() => PelbeTor.Core.History.CalibrationMolecularOrigin.Authenticate([
                        .. origin.CandidateKeys, origin.SourceFingerprint]));
                string runPath = Path.Combine(selectedDirectory, "run.json");
                // The run comes from an existing Runs entry with the same path, then from
                // run.json, then from a new record marked complete, so it is never null here.
                run = Runs.FirstOrDefault(r => PathSemantics.PathEqual(r.OutputDirectory, selectedDirectory))
                      ?? (File.Exists(runPath) ? JsonSerializer.Deserialize<RunRecord>(await File.ReadAllTextAsync(runPath), JsonDefaults.Options) : null)
                      ?? new RunRecord { OutputDirectory = selectedDirectory, Status = "Completado", SampleName = product.SampleName };
                results = ResultLoader.Load(selectedDirectory);
                ValidateResultDisplay(product, run, results);
            }
            // Keeps the batch already on display if one of its entries points at this directory;
            // otherwise it looks the batch up from the path.
            string? selectedBatch = selectedDirectory is null ? null
                                    : _displayedBatch?.Entries.Any(e => PathSemantics.PathEqual(e.OutputDirectory,
                                                                                               selectedDirectory)) == true
                                          ? _displayedBatch.OutputDirectory
                                          : FindResultBatch(selectedDirectory);
            // For example, two original directories in the same batch, plus that same batch as the
            // selected one, collapse to one entry, because duplicates are removed ignoring case.
            string[] batches = (update?.OriginalDirectories ?? (selectedDirectory is null ? [] : [selectedDirectory]))
                .Select(FindResultBatch)
                .Append(selectedBatch)
                .Where(p => p is not null)
                .Cast<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            BatchResultSnapshot? refreshedDisplayedBatch = null;
            foreach (string directory in batches)
            {
                var batch = await new BatchResultService().LoadAsync(directory, product?.Name ?? ProjectName,
                    includeSamples: true);
                // Batches that fail to load are skipped; only the one matching the selected batch
                // is kept for display.
                if (batch is null) continue;
                ValidateBatchDisplay(batch);
                if (directory.Equals(selectedBatch, StringComparison.OrdinalIgnoreCase)) refreshedDisplayedBatch = batch;
            }
            if (selectedDirectory is not null)
            {
                _resultProject = product;
                _activeRun = _resultRun = run;
                _results = results;
                // Forces the normalised directory onto the run, even when it was read from
                // run.json.
                run!.OutputDirectory = selectedDirectory;
                LoadResultViews();
                string? signal = update?.SelectedSignal;
                if (signal is not null && ResultSignals.Contains(signal)) SelectedResultSignal = signal;
            }
            // The batch view is cleared and is rebuilt only when the selected batch reloaded, so
            // an unloadable batch leaves no stale view behind.
            _batchReportPath = null;
            BatchResultsView = null;
            if (refreshedDisplayedBatch is not null) ApplyBatchSnapshot(refreshedDisplayedBatch);
            StatusText = UiText.T("Resultados finales e informes sincronizados");
            StatusDetail = CurrentResultsDirectory;
            RaiseResultCommandStates();
            OpenResinSummaryCommand.RaiseCanExecuteChanged();
            OpenBatchReportCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(BatchReportPath));
            ResultsUpdated?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ArchiveReviewedCalculationRampAsync(Guid targetId)
    {
        if (IsBusy) throw new InvalidOperationException(ReferenceText.Pick("Espere a la operación actual.", "Wait for the current operation."));
        // Throws if the id is missing, and SingleOrDefault also throws if the id appears more than
        // once.
        BatchSample? expected = BatchSamples.SingleOrDefault(row => row.Id == targetId)
            ?? throw new InvalidOperationException(ReferenceText.Pick("La rampa ya no pertenece a este lote.", "The ramp no longer belongs to this batch."));
        await ReviewCalculationIssueAsync(new CalculationReviewItem(targetId, expected.Display,
            ReferenceText.Pick("Revisión explícita de fuente TTMS; no se confirma ni calcula automáticamente.",
                "Explicit TTMS-source review; nothing is automatically confirmed or calculated."), true));
        // After the review step, the same row must still be selected and the project must still
        // hold the same configuration object; otherwise it throws.
        if (SelectedBatchSample?.Id != targetId || !ReferenceEquals(_project.Sample, expected.Configuration))
            throw new InvalidOperationException(ReferenceText.Pick("La selección cambió durante la navegación. No se ha archivado nada.", "Selection changed during navigation. Nothing was archived."));
    }
}

public sealed record LanguageOption(string Code, string Display);

public sealed record CalibrationMethodOption(string Code, string Label)
{
    public string Display => UiText.T(Label);
}

public sealed record ReferencePreset(string Label, double RadiusAngstrom)
{
    /// <summary>
    /// A label "X" with radius 3.14159 shows "X · Rh 3.142 Å" (at most three decimals); a radius of
    /// zero or below shows the calibration-required text instead.
    /// </summary>
    public string Display => UiText.T(Label) + " · Rh " +
        (RadiusAngstrom > 0
            ? RadiusAngstrom.ToString("0.###", UiText.Culture) + " Å"
            : ReferenceText.Pick("por calibrar", "calibration required"));
}
