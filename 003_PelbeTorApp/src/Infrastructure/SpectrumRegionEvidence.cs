/*
 * Produces a region scan and internal-reference recognition for the currently displayed co-added
 * spectrum, and discards it whenever relevant host state changes. SpectrumRegionSession listens to
 * host events, and each one calls Invalidate, which bumps a generation counter and drops the
 * pending task. GetAsync captures the context key, the spectrum arrays and a snapshot on the
 * calling thread, then runs the scan on the thread pool. A result is returned only if no
 * invalidation happened meanwhile and IsCurrent still matches. Dispose unsubscribes every handler.
 */
using System.Text.Json;
using PelbeTor.App.ViewModels;
using PelbeTor.Core;

namespace PelbeTor.App.Infrastructure;

public sealed record SpectrumRegionEvidence(
  string ContextKey, double[] OriginalX, double[] OriginalY,
  SpectrumData Spectrum, RegionScan Scan, ReferenceScan? References = null);

/// <summary>Current, deduplicated producer for the selected co-added spectrum.</summary>
public sealed class SpectrumRegionSession : IDisposable
{
  readonly MainViewModel _host;
  Task<SpectrumRegionEvidence>? _pending;
  bool _laboratory;
  int _generation;
  bool _disposed;

  public event EventHandler? Invalidated;

  public SpectrumRegionSession(MainViewModel host)
  {
    _host = host;
    host.SpectrumUpdated += Changed;
    host.SessionReset += Changed;
    host.PropertyChanged += HostChanged;
    host.Experiments.CollectionChanged += AcquisitionsChanged;
    // LanguageChanged is a static event, so without the unsubscription in Dispose it would keep
    // this session alive.
    UiText.LanguageChanged += Changed;
  }

  string ContextKey()
  {
    var context = _host.CreateScientificHelpContext();
    return JsonSerializer.Serialize(new
    {
      identity = context.Identity,
      busy = context.Busy,
      hasSpectrum = context.HasSpectrum,
      experiment = context.SpectrumExperiment,
      dataRoot = context.Sample.DataRoot,
      expression = context.Sample.ExperimentExpression,
      pdata = context.Sample.ProcessNumber,
      acquisitions = context.Acquisitions
    });
  }

  /// <summary>
  /// Uses reference identity of the ppm and intensity arrays, so a new array with equal values
  /// still counts as a change. The serialized context key must also be identical.
  /// </summary>
  public bool IsCurrent(SpectrumRegionEvidence evidence)
    => !_disposed && !_host.IsBusy &&
       ReferenceEquals(evidence.OriginalX, _host.SpectrumPpm) &&
       ReferenceEquals(evidence.OriginalY, _host.SpectrumIntensity) &&
       evidence.ContextKey == ContextKey();

  /// <summary>Returns the exact current snapshot or null if context/source changed.</summary>
  public async Task<SpectrumRegionEvidence?> GetAsync(bool laboratory = false)
  {
    if (_disposed || _host.IsBusy) return null;
    // A pending task is reused only when it was started with the same laboratory flag; otherwise a
    // new scan starts.
    if (_pending is not null && _laboratory == laboratory)
    {
      var pending = await _pending;
      if (pending is not null && IsCurrent(pending)) return pending;
    }
    // Checked again because the await above may resume after disposal or while the host is busy.
    if (_disposed || _host.IsBusy) return null;

    var generation = ++_generation;
    _laboratory = laboratory;
    // Captured before Task.Run, so the background work uses the same state that IsCurrent later
    // compares against.
    var key = ContextKey();
    var x = _host.SpectrumPpm;
    var y = _host.SpectrumIntensity;
    var snapshot = _host.CreateRegionSnapshot();
    if (snapshot.Spectrum is null || snapshot.Acquisition is null) return null;
    var sample = _host.CreateScientificHelpContext().Sample;
    var task = _pending = Task.Run(() =>
      new SpectrumRegionEvidence(key, x, y, snapshot.Spectrum,
        StructuralRegions.Scan(snapshot.Spectrum, snapshot.Acquisition, snapshot.Identity, laboratory),
        InternalReferenceRecognition.Recognize(sample,
          new[] { new ReferenceFrame(snapshot.Acquisition, snapshot.Spectrum) })));
    var result = await task;
    // If generation 4 was taken here and an invalidation or a newer call raised _generation to 5
    // during the await, the result is dropped and null is returned.
    return generation == _generation && result is not null && IsCurrent(result) ? result : null;
  }

  void HostChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
    if (e.PropertyName is nameof(MainViewModel.IsBusy) or nameof(MainViewModel.SpectrumPpm) or
      nameof(MainViewModel.SpectrumIntensity) or nameof(MainViewModel.DataRoot) or
      nameof(MainViewModel.ExperimentExpression) or nameof(MainViewModel.SelectedExperiment) or
      nameof(MainViewModel.SelectedBatchSample) or nameof(MainViewModel.SampleName) or nameof(MainViewModel.ProjectName)) Invalidate();
  }

  void AcquisitionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Invalidate();
  void Changed(object? sender, EventArgs e) => Invalidate();
  /// <summary>
  /// Clearing _pending makes the next GetAsync start fresh. Bumping _generation makes callers still
  /// awaiting an older task reject its result.
  /// </summary>
  public void Invalidate() { _generation++; _pending = null; Invalidated?.Invoke(this, EventArgs.Empty); }

  public void Dispose()
  {
    if (_disposed) return;
    _disposed = true;
    Invalidate();
    _host.SpectrumUpdated -= Changed;
    _host.SessionReset -= Changed;
    _host.PropertyChanged -= HostChanged;
    _host.Experiments.CollectionChanged -= AcquisitionsChanged;
    UiText.LanguageChanged -= Changed;
  }
}
