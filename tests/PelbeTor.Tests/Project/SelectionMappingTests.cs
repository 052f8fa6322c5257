/*
 * Checks that MapSelections moves each enabled selection from a probe configuration onto the
 * strongest point of a shared five-point spectrum within reach. It also checks the one-based index
 * and the moved ppm it records on the target, and the text of the mapping error.
 */
using PelbeTor.Core;

namespace PelbeTor.Tests.Project;

public sealed class SelectionMappingTests
{
    static readonly SpectrumData Spectrum = new() { Ppm = [3.0, 2.9, 2.8, 2.7, 2.6], Intensity = [1, 5, 2, 1, 8] };

    [Fact]
    public void SelectionsMoveToTheHighestPointInReach()
    {
        var probe = new SampleConfiguration { Peaks = [new PeakSelection { Label = "A", Ppm = 2.82, Enabled = true }] };
        var target = new SampleConfiguration();
        BatchDiscoveryService.MapSelections(probe, target, Spectrum, 0.1);
        // Within 0.1 of 2.82 lie only 2.9 (intensity 5) and 2.8 (intensity 2). The stronger one
        // sits at zero-based position 1 and is stored as 2, so SpectrumIndex counts from one.
        Assert.Equal(2, target.Peaks[0].SpectrumIndex);
        Assert.Equal(2.9, target.Peaks[0].Ppm);
        Assert.Equal("", target.SelectionMappingError);
    }

    [Fact]
    public void TwoSelectionsOnOnePointOrNoneInReachAreReported()
    {
        var probe = new SampleConfiguration
        {
            Peaks = [new PeakSelection { Label = "A", Ppm = 2.91, Enabled = true }, new PeakSelection { Label = "B", Ppm = 2.89, Enabled = true },
                     new PeakSelection { Label = "C", Ppm = 1.0, Enabled = true }]
        };
        var target = new SampleConfiguration();
        // With a reach of 0.05, both A (2.86 to 2.96) and B (2.84 to 2.94) reach only the 2.9
        // point, and C at 1.0 reaches nothing. One error text has to name both problems.
        BatchDiscoveryService.MapSelections(probe, target, Spectrum, 0.05);
        Assert.Contains("A, B", target.SelectionMappingError);
        Assert.Contains("C", target.SelectionMappingError);
    }
}
