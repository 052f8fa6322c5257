using System.IO;
using PelbeTor.Core;
using PelbeTor.Tests.Spectra;

namespace PelbeTor.Tests.Dosy;

public class DosyMapTests
{
    const double Coefficient = 0.3;

    static AnalysisProject Project(string root)
    {
        var project = new AnalysisProject { Name = "p", SampleName = "resin" };
        project.Sample.DataRoot = root; project.Sample.ExperimentExpression = "1-12"; project.Sample.ProcessNumber = 1;
        project.Settings.CustomCalibration = new CalibrationProfile
        {
            Name = "test", Source = "fixture", ProbeName = "test", PulseProgram = "stebpgp1s1d", GradientShape = "SMSQ10.100", Method = "reference", Coefficient = Coefficient,
        };
        project.Settings.OutputRoot = Path.Combine(root, "out");
        return project;
    }

    static DosyOptions Options() => new() { MinimumPpm = 2.5, MaximumPpm = 7.5, SpectralBinPoints = 16, Bins = 40, MinimumD = 0.05, MaximumD = 20, NoiseRelative = 1e-3 };

    // The geometric-mean D of the column nearest ppm, as the window's local review reads it.
    static double PeakD(DosyMapResult map, double ppm) =>
        Math.Pow(10, DosyLocalReview.Calculate(map, Enumerable.Range(0, map.Ppm.Length).MinBy(j => Math.Abs(map.Ppm[j] - ppm))).MeanLogD!.Value);

    [Fact]
    public async Task RunAsyncPeaksEachColumnAtItsDAndSavesAFolderTheLoaderOpens()
    {
        var root = BrukerFixture.DiffusionRamp([(7.0, 0.5, 1), (3.0, 2.0, 1)], Coefficient, noise: 1e-3);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var map = await new DosyService().RunAsync(Project(root), Options(), null, null, CancellationToken.None);
        Console.WriteLine($"run {watch.Elapsed.TotalSeconds:F1} s, {map.Ppm.Length} columns, status {map.SolverStatus}, residual {map.RelativeResidual}");

        Assert.Equal(0.5, PeakD(map, 7.0), 0.5 * 0.1);
        Assert.Equal(2.0, PeakD(map, 3.0), 2.0 * 0.1);
        var loaded = await DosyService.LoadAsync(map.Folder);
        Assert.Equal(map.Weights, loaded.Weights);
        Assert.True(ScientificReviewProvenance.TryRunContentHash(new RunRecord { OutputDirectory = map.Folder, InputManifestSha256 = map.InputManifestSha256 }, out _));
    }
}
