using System.IO;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>Scope indices of a reference assignment, widening from one ramp to the whole study (batch).</summary>
public static class ReferenceReviewScope
{
    public const int Ramp = 0;
    public const int Sample = 1;
    public const int Study = 2;
}

/// <summary>How the spectrum was referenced when a marker was created (projection crop side or TopSpin's own axis).</summary>
public enum ReferenceMode { Left, Right, TopSpin }

/// <summary>An internal diffusion standard marked on a ramp: the point, its known radius and its review.</summary>
public sealed class ReferenceSelection : PeakSelection
{
    double _radius; bool _primary; ReferenceReview? _review; ReferenceExtractionSpec? _extraction;

    // A standard is always a reference signal; the flag lets mixed peak lists tell it apart.
    public ReferenceSelection() => IsReference = true;

    /// <summary>Hydrodynamic radius (Å) the expected D is computed from by Stokes-Einstein.</summary>
    public double KnownRadiusAngstrom { get => _radius; set => SetProperty(ref _radius, value); }
    public bool IsPrimary { get => _primary; set => SetProperty(ref _primary, value); }
    public ReferenceReview? Review { get => _review; set => SetProperty(ref _review, value); }
    /// <summary>Null keeps the historical single-point protocol.</summary>
    public ReferenceExtractionSpec? Extraction { get => _extraction; set => SetProperty(ref _extraction, value); }

    /// <summary>The standard this selection stands for: its catalogue entry, else its label.</summary>
    [JsonIgnore]
    public string Target => Review is { CatalogueId.Length: > 0 } review ? review.CatalogueId : Label.Trim().ToUpperInvariant();

    [JsonIgnore]
    public string SpectrumName => $"{Label} · {Ppm.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)} ppm";

    /// <summary>The warning a limited single-point decay carries into reports; empty otherwise.</summary>
    [JsonIgnore]
    public string CalibrationWarning => Review?.HasLimitedAttenuation == true
        ? ReferenceText.Pick($"atenuación limitada (n={Review.DiagnosticAttenuation.Points}); calibración incierta, revise el ajuste y el factor.",
            $"limited attenuation (n={Review.DiagnosticAttenuation.Points}); uncertain calibration, review the fit and factor.")
        : "";

    /// <summary>Re-raises the computed texts after a language switch or a review change.</summary>
    public void RefreshPresentation()
    {
        foreach (var name in new[] { nameof(Target), nameof(SpectrumName), nameof(CalibrationWarning) })
            OnPropertyChanged(name);
    }
}
