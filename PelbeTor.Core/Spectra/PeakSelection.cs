using System.IO;

namespace PelbeTor.Core;

/// <summary>Where a peak's m/z window came from.</summary>
public enum PeakMzSource { Nominal, Calibrated, Edited }

/// <summary>A signal the user marked on the spectrum; SpectrumIndex is one-based into the original ppm axis.
/// Not sealed: a ReferenceSelection is a peak too, so callers mix both in one index check, and the grids
/// subscribe to both as NotifyingModel.</summary>
public class PeakSelection : NotifyingModel
{
    Guid _id = Guid.NewGuid(); string _label = ""; int _spectrumIndex; double _ppm; bool _enabled = true; bool _isReference; string _responseBasis = ""; string _resinRole = ""; bool _includedInResinSummary = true;
    public Guid Id { get => _id; set => SetProperty(ref _id, value); }
    public string Label { get => _label; set => SetProperty(ref _label, value ?? ""); }
    public int SpectrumIndex { get => _spectrumIndex; set => SetProperty(ref _spectrumIndex, value); }
    public double Ppm { get => _ppm; set => SetProperty(ref _ppm, value); }
    public bool Enabled { get => _enabled; set => SetProperty(ref _enabled, value); }
    /// <summary>True for a reference (standard/solvent) signal rather than an analyte.</summary>
    public bool IsReference { get => _isReference; set => SetProperty(ref _isReference, value); }
    /// <summary>What the signal's amplitude responds to (e.g. "proton-count"), kept for the molecular response.</summary>
    public string ResponseBasis { get => _responseBasis; set => SetProperty(ref _responseBasis, value); }
    /// <summary>Role of the signal in the resin (backbone, end group, additive…).</summary>
    public string ResinRole { get => _resinRole; set => SetProperty(ref _resinRole, value); }
    public bool IncludedInResinSummary { get => _includedInResinSummary; set => SetProperty(ref _includedInResinSummary, value); }
}
