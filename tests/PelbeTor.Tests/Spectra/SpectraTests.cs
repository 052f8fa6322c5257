/*
 * Tests experiment-list parsing, peak picking in a ppm window, reading Bruker experiment folders
 * built by BrukerFixture, and grouping discovered experiments into gradient ramps. The Bruker and
 * ramp tests write fresh temp folders through the fixture and run discovery first, because every
 * RampDetector call here takes the discovered experiment list as input.
 */
using System.IO;
using PelbeTor.Core;

namespace PelbeTor.Tests.Spectra;

public class ExperimentExpressionTests
{
    /// <summary>
    /// Colons and dashes give inclusive ranges, while commas, semicolons and whitespace separate
    /// items.
    /// </summary>
    [Theory]
    [InlineData("1:4", new[] { 1, 2, 3, 4 })]
    [InlineData("3,5,7-9", new[] { 3, 5, 7, 8, 9 })]
    [InlineData(" 10 11;12 ", new[] { 10, 11, 12 })]
    public void ParsesListsAndRanges(string text, int[] expected) => Assert.Equal(expected, ExperimentExpression.Parse(text));

    /// <summary>
    /// Rejected are an empty string, a descending range, a repeated number and a non-number.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("4:1")]
    [InlineData("1,2,2")]
    [InlineData("1,x")]
    public void RejectsMalformedExpressions(string text) => Assert.Throws<FormatException>(() => ExperimentExpression.Parse(text));
}

public class PeakFinderTests
{
    [Fact]
    public void FindsLargestWithinRadiusOrNearestPoint()
    {
        double[] ppm = [5, 4, 3, 2, 1]; double[] y = [100, 1, 3, 2, 0];
        // The window 2.1–4.1 ppm holds only the points at 4 and 3 ppm, and the larger value there
        // is 3, at index 2.
        Assert.Equal(2, PeakFinder.FindMaximum(ppm, y, 3.1, 1.0));   // 100 at 5 ppm lies outside the window
        Assert.Equal(4, PeakFinder.FindMaximum(ppm, y, 0.9, 0.01));  // empty window: nearest point
    }
}

public class BrukerSpectrumServiceTests
{
    [Fact]
    public void DiscoverReadsAcquisitionParametersThrough002()
    {
        var root = BrukerFixture.Ramp();
        var found = new BrukerSpectrumService().Discover(root, 1);
        Assert.Equal([1, 2, 3, 4], found.Select(e => e.Number));
        // Ramp writes experiments 1–4 at 5/20/50/80 % that differ only in gradient and start time,
        // so a single series is expected.
        Assert.Equal([5.0, 20, 50, 80], found.Select(e => e.GradientPercent!.Value));
        Assert.All(found, e => { Assert.Equal(1000, e.PulseMicroseconds); Assert.True(e.HasProcessedSpectrum); Assert.Equal("CDCl3", e.Solvent); Assert.Equal("1H", e.ObservedNucleus); Assert.Equal(32, e.ReceiverGain); Assert.Equal(16, e.ScanCount); });
        Assert.Single(found.Select(e => e.SeriesId).Distinct());
    }

    [Fact]
    public void LoadKeepsStoredValuesAndNcProcScaleApart()
    {
        var root = BrukerFixture.TempDir();
        BrukerFixture.Experiment(root, 7, 10, 1, [0, 3, 12, 3], ncProc: 2);
        var s = new BrukerSpectrumService().Load(root, 7, 1);
        Assert.Equal(7, s.ExperimentNumber);
        // NC_proc 2 becomes a scale of 2² = 4, while the intensities stay the raw stored integers.
        Assert.Equal(4, s.ProcessedIntensityScale);
        Assert.Equal([0.0, 3, 12, 3], s.Intensity);
        // The first point sits at the fixture's OFFSET of 10 ppm.
        Assert.Equal(10, s.Ppm[0], 12);
    }
}

public class RampDetectorTests
{
    static SampleConfiguration Sample(string root, string expression) => new() { DataRoot = root, ExperimentExpression = expression, ProcessNumber = 1 };

    [Fact]
    public void ValidateRangeReturnsTheSelectionOrRejectsAMissingExperiment()
    {
        var root = BrukerFixture.Ramp();
        var all = new BrukerSpectrumService().Discover(root, 1);
        // The result follows the expression's order, and experiment 5 in 1:5 was never discovered.
        Assert.Equal([4, 3, 2], RampDetector.ValidateRange(Sample(root, "4,3,2"), all).Select(a => a.Number));
        Assert.Throws<InvalidDataException>(() => RampDetector.ValidateRange(Sample(root, "1:5"), all));
    }

    [Fact]
    public void SplitAndDescribeUseTheDiscoveredSeries()
    {
        var root = BrukerFixture.Ramp();
        var all = new BrukerSpectrumService().Discover(root, 1);
        var ramp = Assert.Single(RampDetector.Split(all));
        Assert.True(RampDetector.IsComplete(ramp));
        var sample = Sample(root, "2:4");
        RampDetector.Describe(sample, all);
        // Selection 2:4 gives a gradient range of 20–80 %, leaving out experiment 1 at 5 %, and
        // the D20 of 0.1 s reads as 100 ms.
        Assert.Equal((1, 1, 20.0, 80.0), (sample.RampNumber, sample.RampCount, sample.MinimumGradientPercent, sample.MaximumGradientPercent));
        Assert.Equal(100, sample.D20Milliseconds!.Value, 9);
        var preview = Sample(root, "2:4"); preview.PreviewExperiment = 4;
        // An explicit preview experiment wins, and without one the first selected experiment, 2,
        // is used.
        Assert.Equal(4, RampDetector.SelectionExperiment(preview, all));
        Assert.Equal(2, RampDetector.SelectionExperiment(Sample(root, "2:4"), all));
    }
}
