using System.IO;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelbeTor.Core;

/// <summary>Where a peak's m/z window came from.</summary>
public enum PeakMzSource { Nominal, Calibrated, Edited }

/// <summary>A signal the user marked on the spectrum; SpectrumIndex is one-based into the original ppm axis.</summary>
public sealed class PeakSelection : INotifyPropertyChanged
{
    Guid _id = Guid.NewGuid(); string _label = ""; int _spectrumIndex; double _ppm; bool _enabled = true; bool _isReference; string _responseBasis = ""; string _resinRole = ""; bool _includedInResinSummary = true;
    public event PropertyChangedEventHandler? PropertyChanged;
    public Guid Id { get => _id; set => Set(ref _id, value); }
    public string Label { get => _label; set => Set(ref _label, value); }
    public int SpectrumIndex { get => _spectrumIndex; set => Set(ref _spectrumIndex, value); }
    public double Ppm { get => _ppm; set => Set(ref _ppm, value); }
    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    /// <summary>True for a reference (standard/solvent) signal rather than an analyte.</summary>
    public bool IsReference { get => _isReference; set => Set(ref _isReference, value); }
    /// <summary>What the signal's amplitude responds to (e.g. "proton-count"), kept for the molecular response.</summary>
    public string ResponseBasis { get => _responseBasis; set => Set(ref _responseBasis, value); }
    /// <summary>Role of the signal in the resin (backbone, end group, additive…).</summary>
    public string ResinRole { get => _resinRole; set => Set(ref _resinRole, value); }
    public bool IncludedInResinSummary { get => _includedInResinSummary; set => Set(ref _includedInResinSummary, value); }
    void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value; PropertyChanged?.Invoke(this, new(name));
    }
}
