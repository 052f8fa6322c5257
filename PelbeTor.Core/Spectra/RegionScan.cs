using System.IO;
namespace PelbeTor.Core;

/// <summary>A local maximum observed in a spectral region (navigation only, not an assignment).</summary>
public sealed record RegionPeak(double ObservedPpm, double Intensity, double Prominence);

/// <summary>One catalogue region compared with the observed spectrum: its state and the observed peaks inside it.</summary>
public sealed record RegionMatch(StructuralRegion Region, string State, IReadOnlyList<RegionPeak> Peaks, string[] Warnings, int CompanionWindows, int TotalWindows);

/// <summary>The points of a working spectrum as region scanning reads them.</summary>
public sealed record RegionReviewSpectrum(double[] Points, int DataPoints);

/// <summary>Which part of an acquired spectrum a region scan covers.</summary>
public sealed record RegionScanFragment(double MinimumPpm, double MaximumPpm, int Points)
{
    /// <summary>The ppm span and point count of interleaved [ppm, intensity] points.</summary>
    public static RegionScanFragment Identify(RegionReviewSpectrum spectrum)
    {
        if (spectrum.DataPoints < 3 || spectrum.Points.Length != 2 * spectrum.DataPoints)
            throw new InvalidDataException(UiText.L("El espectro necesita al menos tres puntos con ppm e intensidad.", "The spectrum needs at least three points with ppm and intensity."));
        double minimum = double.PositiveInfinity, maximum = double.NegativeInfinity;
        for (int i = 0; i < spectrum.DataPoints; i++) { minimum = Math.Min(minimum, spectrum.Points[2 * i]); maximum = Math.Max(maximum, spectrum.Points[2 * i]); }
        return new(minimum, maximum, spectrum.DataPoints);
    }
}

public static class RegionExtractionScientificReview
{
    /// <summary>Interleaved [ppm, intensity·scale] points of a processed spectrum (the absolute 1r values).</summary>
    public static RegionReviewSpectrum ToSpectrum(SpectrumData spectrum)
    {
        int n = spectrum.Ppm.Length;
        if (n < 3 || spectrum.Intensity.Length != n)
            throw new InvalidDataException(UiText.L("El espectro necesita al menos tres puntos con ppm e intensidad.", "The spectrum needs at least three points with ppm and intensity."));
        var points = new double[2 * n];
        for (int i = 0; i < n; i++) { points[2 * i] = spectrum.Ppm[i]; points[2 * i + 1] = spectrum.Intensity[i] * spectrum.ProcessedIntensityScale; }
        if (points.Any(v => !double.IsFinite(v))) throw new InvalidDataException(UiText.L("El espectro contiene valores no finitos.", "The spectrum contains non-finite values."));
        return new(points, n);
    }
}

/// <summary>Observed peaks and region comparisons of one spectrum, with where it came from.</summary>
public sealed record RegionScan(string Identity, int Experiment, string Nucleus, string Solvent, IReadOnlyList<RegionPeak> ObservedPeaks,
    RegionMatch[] Matches, double PpmOffset, string CorpusSha256, string SpectrumSha256, string Source, string Location, string? Error = null)
{
    /// <summary>
    /// The catalogue scan of interleaved points, refused when the points are not the fragment they
    /// were identified as; the same matcher as <see cref="StructuralRegions.Scan"/>, without laboratory regions.
    /// </summary>
    public static RegionScan BuildChecked(NumericExperimentInfo acquisition, double[] points, int dataPoints, RegionScanFragment fragment, string source, string location)
    {
        var spectrum = new RegionReviewSpectrum(points, dataPoints);
        if (RegionScanFragment.Identify(spectrum) != fragment)
            throw new InvalidDataException(UiText.L("Los puntos del espectro no corresponden al fragmento revisado.", "The spectrum points do not match the reviewed fragment."));
        return StructuralRegions.Match(StructuralRegions.Corpus, acquisition, spectrum, source, false, 0, source, location);
    }
}
