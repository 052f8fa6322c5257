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
    public static RegionScanFragment Identify(RegionReviewSpectrum spectrum) => throw new NotImplementedException();
}

public static class RegionExtractionScientificReview
{
    public static RegionReviewSpectrum ToSpectrum(SpectrumData spectrum) => throw new NotImplementedException();
}

/// <summary>Observed peaks and region comparisons of one spectrum, with where it came from.</summary>
public sealed record RegionScan(string Identity, int Experiment, string Nucleus, string Solvent, IReadOnlyList<RegionPeak> ObservedPeaks,
    RegionMatch[] Matches, double PpmOffset, string CorpusSha256, string SpectrumSha256, string Source, string Location, string? Error = null)
{
    public static RegionScan BuildChecked(NumericExperimentInfo acquisition, double[] points, int dataPoints, RegionScanFragment fragment, string source, string location) => throw new NotImplementedException();
}
