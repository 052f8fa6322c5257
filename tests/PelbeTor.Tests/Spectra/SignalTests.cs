/*
 * Tests parsing of experiment;value gradient text, validation and detached snapshots of workbench
 * signals, the Stokes–Einstein mean radius of a local result, and conversion of typed b-values
 * into SI values checked against the sample and its acquisitions.
 */
using System.IO;
using PelbeTor.Core;

namespace PelbeTor.Tests.Spectra;

public class GradientInputTests
{
    [Fact]
    public void ParsesExperimentValueLines()
    {
        // Covers a CRLF ending, a skipped empty line and exponent notation, with 1.25E-1 read as
        // 0.125.
        var points = GradientInput.Parse("1;0.5\r\n\n2;1.25E-1\n");
        Assert.Equal([new GradientInputPoint(1, 0.5), new GradientInputPoint(2, 0.125)], points);
    }

    /// <summary>
    /// The cases are a missing value, a third field, experiment 1 given twice, and input with no
    /// points at all.
    /// </summary>
    [Theory]
    [InlineData("1;")]
    [InlineData("1;2;3")]
    [InlineData("1;2\n1;3")]
    [InlineData("  ")]
    public void RejectsIncompleteOrRepeatedLines(string text) => Assert.Throws<FormatException>(() => GradientInput.Parse(text));
}

public class WorkbenchSignalTests
{
    static WorkbenchSignal Signal(double[] b, double[] y) => new(b, y, 1, 1, 298, 1e-3, "test", 3.5);

    [Fact]
    public void ValidateRejectsInconsistentCurvesAndRegions()
    {
        Signal([0, 1e9, 2e9], [1, .5, .25]).Validate();
        // Mismatched lengths fail, and so do two equal b-values even when the lengths match.
        Assert.Throws<InvalidDataException>(() => Signal([0, 1e9], [1, .5, .25]).Validate());
        Assert.Throws<InvalidDataException>(() => Signal([1e9, 1e9], [1, .5]).Validate());
        var region = new WorkbenchSpectralRegion([3.6, 3.5], [[1, 2], [1, 2]], "hash", "note");
        // The bare signal passed above, so this exception comes from the attached region.
        Assert.Throws<InvalidDataException>(() => (Signal([0, 1e9, 2e9], [1, .5, .25]) with { SpectralRegion = region }).Validate());
    }

    [Fact]
    public void SnapshotIsDetachedButDeepEqual()
    {
        var live = Signal([0, 1e9, 2e9], [1, .5, .25]);
        var copy = SignalDataExchange.Snapshot(live);
        Assert.NotSame(live.BSi, copy.BSi);
        Assert.True(WorkbenchExchange.DeepEquals(live, copy));
        // The copy owns its arrays, so this write must break deep equality.
        live.Intensity[1] = .6;
        Assert.False(WorkbenchExchange.DeepEquals(live, copy));
    }
}

public class LocalSignalResultTests
{
    [Fact]
    public void MeanRhAveragesRadiusOverTheDistributionByStokesEinstein()
    {
        // D = 1e-9 and 2e-9 m²/s with equal weight: mean of r(D), not r(mean D).
        var result = new LocalSignalResult { CalibratedD = [1, 2], Weights = [1, 1] };
        // Radius scales as 1/D, so r(2) = r1/2 and the equal-weight mean is (r1 + r1/2)/2 =
        // 0.75·r1, whereas the radius at the mean D of 1.5 would be about 0.667·r1.
        double r1 = DiffusionInversion.Calibration.Stokes(298, 1e-3, 1) / 1e-9;
        Assert.Equal(0.75 * r1, result.MeanRhAngstrom(298, 1e-3)!.Value, 9);
        // Without a temperature the radius is null.
        Assert.Null(result.MeanRhAngstrom(null, 1e-3));
    }
}

public class GradientInputValidationTests
{
    static CalibrationProfile Profile() => new() { Method = "absolute", AbsoluteInputMode = "bValues", PulseProgram = "stebpgp1s1d", Nucleus = "1H" };
    static NumericExperimentInfo Acq(int n) => new() { Number = n, PulseProgram = "stebpgp1s1d", ObservedNucleus = "1H" };
    static GradientInput Input(string root, string text, string unit = "s/mm²") => new() { Mode = "bValues", Unit = unit, DataRoot = root, Points = GradientInput.Parse(text) };

    [Fact]
    public void BValuesAreReturnedInAcquisitionOrderInSi()
    {
        var root = Path.GetTempPath();
        var sample = new SampleConfiguration { DataRoot = root };
        // 100 and 2000 s/mm² scale by 1e6 to 1e8 and 2e9 s/m², and they come back in
        // acquisition-list order, experiment 2 first, not in text order.
        Assert.Equal([2e9, 1e8], Input(root, "1;100\n2;2000").ValidateAndGetB(Profile(), sample, [Acq(2), Acq(1)]));
    }

    [Fact]
    public void RejectsAnotherFolderOrAMissingExperiment()
    {
        var root = Path.GetTempPath();
        var sample = new SampleConfiguration { DataRoot = root };
        // In turn these are a data root other than the sample's, an experiment 3 absent from the
        // acquisitions, and a unit that b-value mode rejects.
        Assert.Throws<InvalidDataException>(() => Input(Path.Combine(root, "other"), "1;100\n2;2000").ValidateAndGetB(Profile(), sample, [Acq(1), Acq(2)]));
        Assert.Throws<InvalidDataException>(() => Input(root, "1;100\n3;2000").ValidateAndGetB(Profile(), sample, [Acq(1), Acq(2)]));
        Assert.Throws<InvalidDataException>(() => Input(root, "1;100\n2;2000", "T").ValidateAndGetB(Profile(), sample, [Acq(1), Acq(2)]));
    }
}
