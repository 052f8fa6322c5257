/*
 * Builds a compatible DOSY map from a synthetic Bruker ramp with one component at 3 ppm. It checks
 * the engine and D range the map reports and the mean D at that peak. It also checks that an
 * invalid training factor is refused.
 */
using PelbeTor.Core;
using PelbeTor.Tests.Spectra;

namespace PelbeTor.Tests.Project;

public sealed class CompatibleMapTests
{
    [Fact]
    public async Task TheReportMapIsNativeOnTheRunsOwnDRange()
    {
        var root = BrukerFixture.DiffusionRamp([(3.0, 1.0, 1)], 0.3, noise: 1e-3);
        var project = new AnalysisProject { Name = "p", SampleName = "resin" };
        project.Sample.DataRoot = root; project.Sample.ExperimentExpression = "1-12";
        project.Settings.CustomCalibration = new CalibrationProfile { Name = "test", Source = "fixture", ProbeName = "test", PulseProgram = "stebpgp1s1d", GradientShape = "SMSQ10.100", Method = "reference", Coefficient = 0.3 };
        project.Settings.OutputRoot = Path.Combine(root, "out");
        // MATLAB is requested, yet the map is expected to report the native engine with
        // train-per-bin.
        project.Settings.InversionEngine = "matlab";
        project.Settings.MinimumDiffusion = 0.1; project.Settings.MaximumDiffusion = 10;
        try
        {
            var map = await AnalysisRunner.CreateCompatibleMapAsync(project, null, CancellationToken.None);
            Assert.Equal(("native", "train-per-bin", 0.1, 10.0), (map.Options.Engine, map.Options.Algorithm, map.Options.MinimumD, map.Options.MaximumD));
            // Takes the ppm column nearest 3.0 and expects 10^(mean log D) within 0.1 of 1.0.
            var column = Enumerable.Range(0, map.Ppm.Length).MinBy(j => Math.Abs(map.Ppm[j] - 3.0));
            Assert.Equal(1.0, Math.Pow(10, DosyLocalReview.Calculate(map, column).MeanLogD!.Value), 0.1);
            // With the termination factor at 1, the same call must throw ArgumentException.
            project.Settings.TrainTerminationFactor = 1;
            await Assert.ThrowsAsync<ArgumentException>(() => AnalysisRunner.CreateCompatibleMapAsync(project, null, CancellationToken.None));
        }
        finally { Directory.Delete(root, true); }
    }
}
