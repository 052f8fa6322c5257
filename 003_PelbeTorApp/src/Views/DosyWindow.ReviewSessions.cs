/*
 * Keeps scientific edits of a published DOSY map tied to the exact map, acquisition and files they
 * were derived from. OpenGaussianModelAsync accepts a Gaussian-field file only if its SHA-256
 * matches a sibling manifest and its axis mode, axis values and input fingerprint match the
 * current map. FamilyRevisionSession and MapReviewSession capture the window's publication
 * generation, map reference and scientific context fingerprint when created, and recheck them
 * before handing anything to the view model. FamilyRevisionSession expects PrepareAsync to run
 * before RetainFamilyRevisionAsync, because PrepareAsync records the source hash and verified
 * solvent that the later call compares against. The remaining members fit the inspector height,
 * load projection fits and route band and peak selection to the plot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeTor.App.ViewModels;
using PelbeTor.Core;
using Microsoft.Win32;

namespace PelbeTor.App.Views;

public sealed partial class DosyWindow : Window
{
    private void CancelGaussianModel()
    {
        _cts.Cancel();
    }

    private async Task<DosyGaussianField> OpenGaussianModelAsync(MapPublication publication, string mode, double[] axis, string path, DosyMapResult map)
    {
        // The manifest is looked up in the model file's own directory; resolving the full path
        // first lets a relative path work too.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var manifestPath = Path.Combine(directory, "gaussian_manifest.json");
        if (!File.Exists(manifestPath)) throw new InvalidDataException("Missing Gaussian-field manifest.");
        var manifestJson = await File.ReadAllTextAsync(manifestPath, publication.Token);
        var manifest = JsonSerializer.Deserialize<DatasetManifest>(manifestJson, JsonDefaults.Options);
        // Entries are matched by bare file name, so SingleOrDefault throws if the manifest lists
        // that name twice; a null manifest leaves evidence null and falls into the mismatch
        // exception.
        var evidence = manifest?.Files.SingleOrDefault(f => f.RelativePath == Path.GetFileName(path));
        // Hex digests are compared case-insensitively, so an upper-case manifest hash still
        // matches a lower-case computed one.
        if (evidence == null || !string.Equals(evidence.Sha256, TraceabilityService.ComputeFileSha256(path), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Gaussian field does not match its manifest.");
        var modelJson = await File.ReadAllTextAsync(path, publication.Token);
        using var root = System.Text.Json.JsonDocument.Parse(modelJson);
        // The field is read from the root's "model" property; GetProperty throws if the file has
        // no such property.
        var model = JsonSerializer.Deserialize<DosyGaussianField>(root.RootElement.GetProperty("model"), JsonDefaults.Options)!;
        model.Validate();
        // Axes must match element by element with exact double equality, and the fingerprint is
        // recomputed from this map and axis, so a model built from another map is rejected even
        // when the axis is identical.
        if (model.AxisMode != mode || !model.Axis.SequenceEqual(axis) || model.InputSha256 != DosyGaussianField.Fingerprint(map, axis))
            throw new InvalidDataException(T("Este modelo corresponde a otro mapa o escala. Seleccione el mismo sistema molecular antes de abrirlo.", "This model belongs to another map or axis. Select the same molecular system before opening it."));
        return model;
    }

    private sealed class FamilyRevisionSession
    {
        private readonly DosyWindow _window;
        private readonly long _generation;
        private readonly DosyMapResult _map;
        private readonly string _context;
        /// <summary>
        /// Null until PrepareAsync succeeds; a later PrepareAsync must see the same hash.
        /// </summary>
        private string? _sourceHash;
        private string? _verifiedSolvent;

        public FamilyRevisionSession(DosyWindow window, long generation, DosyMapResult map, string context)
        {
            _window = window;
            _generation = generation;
            _map = map;
            _context = context;
        }

        /// <summary>
        /// Staleness is reported as OperationCanceledException carrying the caller's token, so
        /// callers handle a changed map or acquisition like a user cancellation.
        /// </summary>
        public void EnsureCurrent(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (_window._closing || _window._busy || _window._vm.IsBusy || _generation != _window._mapPublicationGeneration || !ReferenceEquals(_window.Result, _map) || _context != _window._vm.ScientificContextFingerprint)
                throw new OperationCanceledException("The source map/acquisition changed or is historical; reopen global family calibration for its current acquisition.", ct);
        }

        public async Task PrepareAsync(CancellationToken ct)
        {
            EnsureCurrent(ct);
            // Validation and both hashes run on the thread pool, and EnsureCurrent is repeated
            // afterwards because the window may have moved on while it waited.
            var current = await Task.Run(() =>
            {
                _map.Validate();
                ct.ThrowIfCancellationRequested();
                return (SourceHash: FamilyMapCalibration.SourceFingerprint(_map), OriginalHash: MapScientificOriginalContentHash(_map));
            }, ct);
            EnsureCurrent(ct);
            if (_sourceHash != null && _sourceHash != current.SourceHash) throw new OperationCanceledException("Source map changed.", ct);
            _sourceHash = current.SourceHash;
            var originalHash = current.OriginalHash;
            // A 64-character value is a hex SHA-256; any other length is treated as originals that
            // could not be verified.
            if (originalHash.Length != 64) throw new InvalidDataException(_window.T("No se han podido verificar los originales de este mapa. Puede consultar sus revisiones anteriores; reabra la adquisición original antes de aplicar una nueva.", "The originals of this map could not be verified. Previous revisions remain readable; reopen the original acquisition before applying a new one."));
            await VerifyMapScientificOriginalsAsync(_map, originalHash, ct);
            EnsureCurrent(ct);
            var sample = AnalysisRunner.Clone(_map.Project.Sample);
            // Turns the sample's experiment expression into the set of experiment numbers used to
            // filter discovered acquisitions.
            var numbers = ExperimentExpression.Parse(sample.ExperimentExpression);
            var solvents = await Task.Run(() => new BrukerSpectrumService().Discover(sample.DataRoot, sample.ProcessNumber, null)
                .Where(a => numbers.Contains(a.Number))
                .Select(a => a.Info.Solvent)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(), ct);
            // Solvent names are compared case-insensitively, so "CDCl3" and "cdcl3" collapse to
            // one and pass, while "CDCl3" with "D2O" gives two entries and is rejected.
            if (solvents.Length != 1 || string.IsNullOrWhiteSpace(solvents[0]))
                throw new InvalidDataException("Unknown or mixed acquisition solvent cannot authorize a global family conversion.");
            _verifiedSolvent = solvents[0];
            // The originals are verified again after the slow discovery step, so files changed
            // during discovery are still caught.
            await VerifyMapScientificOriginalsAsync(_map, originalHash, ct);
            EnsureCurrent(ct);
        }

        public async Task RetainFamilyRevisionAsync(FamilyMapCalibrationRevision revision, CancellationToken ct)
        {
            EnsureCurrent(ct);
            var snapshot = await Task.Run(() =>
            {
                // The snapshot is taken off the UI thread and must come from the same source hash,
                // be non-synthetic and carry the solvent verified in PrepareAsync.
                var candidate = revision.Snapshot(ct);
                if (candidate.SourceMapHash != _sourceHash || candidate.SourceSynthetic || !string.Equals(_verifiedSolvent, candidate.Context.Solvent, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Family revision does not match the experimental source map / verified solvent.");
                // Recomputes the fingerprint of the live map, catching edits made since
                // PrepareAsync recorded it.
                if (FamilyMapCalibration.SourceFingerprint(_map) != _sourceHash) throw new OperationCanceledException("Source map changed.", ct);
                ct.ThrowIfCancellationRequested();
                return candidate;
            }, ct);
            EnsureCurrent(ct);
            // Hands the view model a source check it can run, so the map can be re-verified at
            // that point rather than only here.
            await _window._vm.RetainFamilyMapRevisionAsync(snapshot, _context, ct, PublishFamilyRevisionSourceCheckAsync);
            _window._status.Text = _window.T("Nueva revisión ppm–M familiar conservada. Guarde el proyecto; mapa original intacto.", "New family ppm–M revision retained. Save the project; original map unchanged.");
        }

        private async Task PublishFamilyRevisionSourceCheckAsync(CancellationToken token)
        {
            // Checks window state both before and after the background hash, since either can
            // change during the await.
            EnsureCurrent(token);
            var currentSourceHash = await Task.Run(() => { token.ThrowIfCancellationRequested(); return FamilyMapCalibration.SourceFingerprint(_map); }, token);
            EnsureCurrent(token);
            if (currentSourceHash != _sourceHash) throw new OperationCanceledException("Source map changed before commit.", token);
        }
    }

    /// <summary>
    /// Returns a multiplier; for example a coefficient of 2 maps 3.5 to 7.
    /// </summary>
    private static Func<double, double> ScaleBy(double coefficient)
    {
        return d => d * coefficient;
    }

    /// <summary>
    /// Review counterpart of FamilyRevisionSession; it also pins the recovery revision and the
    /// originals hash that was passed in at construction.
    /// </summary>
    private sealed class MapReviewSession
    {
        private readonly DosyWindow _window;
        private readonly DosyMapResult _map;
        private readonly long _generation;
        private readonly long _revision;
        private readonly string _context;
        private readonly string _originalHash;

        public MapReviewSession(DosyWindow window, DosyMapResult map, long generation, long revision, string context, string originalHash)
        {
            _window = window;
            _map = map;
            _generation = generation;
            _revision = revision;
            _context = context;
            _originalHash = originalHash;
        }

        public double DistanceFromFirstPeak(int j)
        {
            // Distance in ppm from the sample's first peak, or from the first ppm column when
            // there are no peaks; for Ppm[j] = 7.2 and a first peak at 3.1 it returns 4.1.
            return Math.Abs(_map.Ppm[j] - (_map.Project.Sample.Peaks.FirstOrDefault()?.Ppm ?? _map.Ppm[0]));
        }

        public void AcceptReview(ScientificReviewRecord review)
        {
            // Unlike EnsureCurrent this also requires the same recovery revision and throws
            // InvalidOperationException instead of a cancellation.
            if (_window._closing || _window._busy || _generation != _window._mapPublicationGeneration || !ReferenceEquals(_window.Result, _map) || _revision != _window._vm.CurrentRecoveryRevision || _context != _window._vm.ScientificContextFingerprint)
                throw new InvalidOperationException("The local map or acquisition changed; reopen this scientific review.");
            _window._vm.AcceptScientificReview(review, _context);
        }

        public Task VerifyOriginalsAsync(ScientificReviewRecord review, CancellationToken ct)
        {
            // Verification uses the originals hash captured when the session was created.
            return VerifyMapScientificOriginalsAsync(_map, _originalHash, ct);
        }

        public void OpenReviews()
        {
            _window.OpenMapScientificReviews(_map);
        }

        public string AppliedSummary(int index)
        {
            return _window.AppliedMapScientificSummary(_map, index);
        }

        public IEnumerable<ScientificReviewRecord> Records()
        {
            // Records and Applications each call MapScientificHistory and keep its first and
            // second items respectively.
            return _window.MapScientificHistory(_map).Item1;
        }

        public IEnumerable<ScientificReviewApplication> Applications()
        {
            return _window.MapScientificHistory(_map).Item2;
        }

        public void RetainExperimentalReview(ScientificReviewRecord review)
        {
            if (_window._closing || _window._busy || _generation != _window._mapPublicationGeneration || !ReferenceEquals(_window.Result, _map) || _revision != _window._vm.CurrentRecoveryRevision || _context != _window._vm.ScientificContextFingerprint)
                throw new InvalidOperationException("The local map or acquisition changed; reopen this research review.");
            // Passes the session's originals hash along with the review, tying the retained review
            // to the files it was checked against.
            _window._vm.RetainExperimentalScientificReview(review, _context, _originalHash);
        }
    }

    private static Func<double[], double[]> MolecularMapping(AnalysisSettings molecular, double ratio)
    {
        // Only the first item of the tuple returned by NativeScience.Map is kept.
        return values => NativeScience.Map(values, molecular, ratio).Item1;
    }

    private void OpenLocalSignalAt(int column)
    {
        OpenLocalSignal(column);
    }

    private Task OpenLocalSignalAsync()
    {
        // Opening with null instead of a column index; the returned task is already complete.
        OpenLocalSignal(null);
        return Task.CompletedTask;
    }

    private Task OpenImpuritiesAsync()
    {
        // With no Result both the observed nucleus and the solvent are passed as null.
        new ImpurityCatalogueWindow(Result?.Calibration.GetValueOrDefault("ObservedNucleus"),
                Result?.Calibration.GetValueOrDefault("Solvent")) { Owner = this }.Show();
        return Task.CompletedTask;
    }

    private sealed class InspectorFit
    {
        private readonly DosyWindow _window;
        private readonly ScrollViewer _inspectorScroll;
        private readonly DockPanel _center;
        private readonly WrapPanel _bar;

        public InspectorFit(DosyWindow window, ScrollViewer inspectorScroll, DockPanel center, WrapPanel bar)
        {
            _window = window;
            _inspectorScroll = inspectorScroll;
            _center = center;
            _bar = bar;
        }

        public void FitInspector()
        {
            // Height left for the inspector after the bar, reference panel, notice and a 360-pixel
            // reserve, clamped to 45–190; a 800 center with 40, 100 and 30 gives 270, clamped to
            // 190, while a 500 center gives −30, raised to 45.
            _inspectorScroll.MaxHeight = Math.Clamp(_center.ActualHeight - _bar.ActualHeight - _window._referencePanel.ActualHeight - _window._fieldReviewNotice.ActualHeight - 360, 45, 190);
        }

        /// <summary>
        /// Each size handler refits, so any of the four elements changing size recomputes the
        /// limit.
        /// </summary>
        public void Root_SizeChanged(object? sender, SizeChangedEventArgs? e)
        {
            FitInspector();
        }

        public void Center_SizeChanged(object? sender, SizeChangedEventArgs? e)
        {
            FitInspector();
        }

        public void Bar_SizeChanged(object? sender, SizeChangedEventArgs? e)
        {
            FitInspector();
        }

        public void Review_SizeChanged(object? sender, SizeChangedEventArgs? e)
        {
            FitInspector();
        }
    }

    private async Task ProjectionClick()
    {
        // The filter only lists files named exactly projection_bands.json.
        OpenFileDialog dialog = new() { Filter = "Projection fit|projection_bands.json" };
        // A dismissed dialog returns null, which GetValueOrDefault treats as false, so nothing is
        // loaded.
        if (dialog.ShowDialog(this).GetValueOrDefault()) await LoadProjectionAsync(dialog.FileName);
    }

    private void BandChoice_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        // Ignores changes while _syncBands or _refreshingLanguage is set; the first list entry
        // maps to band index −1.
        if (_syncBands || _refreshingLanguage) return;
        Plot.SelectProjectionBand(_bandChoice.SelectedIndex - 1);
    }

    private void BandPeak_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        // A peak choice only applies when a band is already selected, and it keeps that band while
        // adding the peak.
        if (_syncBands || Plot.SelectedProjectionBand < 0) return;
        if (_bandPeaks.SelectedItem is PeakItem peak) Plot.SelectProjectionBand(Plot.SelectedProjectionBand, peak.Peak);
    }
}
