/*
 * Unit tests for DOSY helpers, mostly on a hand-built three-column map with a four-bin D grid.
 * They cover parsing and validation of options, mapping between catalogue ids and recipes,
 * correction factors on inversion and map axes, bin edges, and reference interpolation. Further
 * tests check fingerprints, log widths, the multi-exponential model, Stokes radius, the
 * monoexponential fit, distribution moments and support proposals. A second class checks reloading
 * a saved map, CSV export thresholds and open-ended support warnings.
 */
using PelbeTor.Core;

namespace PelbeTor.Tests.Dosy;

public class DosyTests
{
    // Three columns, a four-bin D grid; column j carries one unit of weight in bin j.
    static DosyMapResult Map(double referenceFactor = 1, double temperatureFactor = 1, Dictionary<string, string>? calibration = null)
    {
        // Four D bins, each one decade apart.
        double[] d = [0.1, 1, 10, 100];
        var weights = new double[3 * d.Length];
        // Column 0 peaks at D 0.1, column 1 at D 1 and column 2 at D 10, while the 100 bin stays
        // empty. Weights are laid out column by column with stride 4.
        for (int j = 0; j < 3; j++) weights[j * d.Length + j] = 1;
        // The first b is zero, and each spectrum is flat at 1 across the three columns.
        double[] b = [0, 1e8, 2e8];
        return new DosyMapResult
        {
            Project = new AnalysisProject(), Options = new DosyOptions(),
            Ppm = [1, 2, 3], WidthPpm = [.5, .5, .5], Excluded = [false, false, false],
            BValuesSi = b, Spectra = b.Select(_ => new double[] { 1, 1, 1 }).ToArray(),
            MeasuredD = d, Weights = weights, ReferenceFactor = referenceFactor, TemperatureFactor = temperatureFactor,
            Calibration = calibration ?? new(), InputManifestSha256 = "abc",
        };
    }

    [Theory]
    [InlineData("1:2", 1, 2)]
    [InlineData("2,5 : 1,5", 1.5, 2.5)]
    public void ExclusionParsesEitherOrderAndDecimalComma(string text, double lo, double hi)
    {
        var e = DosyExclusion.Parse(text);
        Assert.Equal((lo, hi), (e.MinimumPpm, e.MaximumPpm));
    }

    [Theory]
    [InlineData("1")]
    [InlineData("1:1")]
    [InlineData("a:2")]
    public void ExclusionRejectsMalformedText(string text) => Assert.ThrowsAny<FormatException>(() => DosyExclusion.Parse(text));

    [Fact]
    public void OptionsRejectSignedV22UnderMfNnls256AndInvertedDRange()
    {
        // The signed-v2.2 protocol is refused under mf-nnls256, and so is a minimum D above the
        // maximum. The defaults must pass.
        Assert.Throws<ArgumentException>(() => new DosyOptions { Algorithm = "mf-nnls256", MfProtocol = "signed-v2.2" }.Validate());
        Assert.Throws<ArgumentException>(() => new DosyOptions { MinimumD = 5, MaximumD = 1 }.Validate());
        new DosyOptions().Validate();
    }

    [Fact]
    public void CatalogueSelectionIdMapsRecipesBackToMenuIds()
    {
        // Recipes map back to their menu ids, including grid-api whose id comes from its inversion
        // method.
        Assert.Equal("grid:train", DiffusionAlgorithmCatalogue.SelectionId(new DosyOptions { Algorithm = "train-per-bin" }));
        Assert.Equal("train-mf-signed-v2.2", DiffusionAlgorithmCatalogue.SelectionId(new DosyOptions { Algorithm = "train-mf-historical", MfProtocol = "signed-v2.2" }));
        Assert.Equal("grid:tikhonov", DiffusionAlgorithmCatalogue.SelectionId(new DosyOptions { Algorithm = "grid-api", ApiGridSettings = new AnalysisSettings { InversionMethod = "tikhonov" } }));
        // Every grid-api menu choice names a grid method the inversion settings list.
        Assert.All(DiffusionAlgorithmCatalogue.MapChoices.Where(c => c.MapAlgorithm == "grid-api"), c => Assert.Contains(c.GridMethod, InversionSettings.GridMethods));
    }

    [Fact]
    public void InversionAxisDividesCorrectedLimitsByTheTotalCorrectionButNotMeasuredOnes()
    {
        var corrected = new AnalysisSettings { MinimumDiffusion = 1, MaximumDiffusion = 100, GridSize = 3, GridSpacing = "log", InversionAxisMode = "diffusion" };
        // With these arguments the log grid 1, 10, 100 comes back as 0.25, 2.5, 25, each point
        // divided by 4.
        var axis = InversionSettings.Axis(corrected, 2, 4);
        Assert.Equal([0.25, 2.5, 25], axis.Select(v => Math.Round(v, 10)));
        corrected.SupportPolicy = new InversionSupportPolicy();
        // Once a support policy is set, the same call yields 0.5 as the first point instead of
        // 0.25.
        Assert.Equal(0.5, InversionSettings.Axis(corrected, 2, 4)[0], 12);
    }

    [Fact]
    public void ReferenceCoordinateInterpolatesInsideTheGridAndNeverExtrapolates()
    {
        var map = Map();
        double[] axis = [0.1, 1, 10, 100];
        // sqrt(10) lies halfway in log between axis points 1 and 10, and on this identity axis
        // interpolates to sqrt(10).
        Assert.True(DosyReferenceCoordinate.TryGet(map, new("TTMS", 0, 0, 0, 0, Math.Sqrt(10), true), axis, out var q));
        Assert.Equal(Math.Sqrt(10), q, 9);
        // A value of 1000 lies beyond the last axis point, 100, and a missing value has nothing to
        // place; both return false rather than extrapolating.
        Assert.False(DosyReferenceCoordinate.TryGet(map, new("TTMS", 0, 0, 0, 0, 1000, true), axis, out _));
        Assert.False(DosyReferenceCoordinate.TryGet(map, new("TTMS", 0, 0, 0, 0, null, true), axis, out _));
    }

    [Fact]
    public void MapAxisAppliesBothFactorsOnlyWhenCorrectedAndEdgesAreGeometricMidpoints()
    {
        var map = Map(2, 1.5);
        Assert.Equal(map.MeasuredD, map.Axis("DOSY", false, false));
        // With factors 2 and 1.5 the corrected axis is the measured one times their product, 3.
        Assert.Equal(map.MeasuredD.Select(d => d * 3), map.Axis("DOSY", false, true));
        var distribution = map.DescribeDistribution("DOSY", false, false, null);
        // The edge between 0.1 and 1 is their geometric midpoint, sqrt(0.1) ≈ 0.316, and the next
        // bin's lower edge is that same value.
        Assert.Equal(Math.Sqrt(0.1 * 1), distribution.UpperEdges[0]!.Value, 12);
        Assert.Equal(distribution.UpperEdges[0], distribution.LowerEdges[1]);
    }

    [Fact]
    public void MapValidationRejectsWeightsThatDoNotFitTheGrid()
    {
        Map().Validate();
        var broken = Map();
        // Three values cannot fill 3 columns × 4 bins = 12 weights, so validation must fail.
        var torn = new DosyMapResult { Project = broken.Project, Options = broken.Options, Ppm = broken.Ppm, WidthPpm = broken.WidthPpm, Excluded = broken.Excluded, BValuesSi = broken.BValuesSi, Spectra = broken.Spectra, MeasuredD = broken.MeasuredD, Weights = [1, 2, 3] };
        Assert.Throws<InvalidDataException>(torn.Validate);
    }

    [Fact]
    public void LocalReviewReadsTheColumnDistribution()
    {
        // Column 1 holds all its weight at D 1, so the mode is 1, the mean log D is 0 and the
        // spread is 0 decades.
        var review = DosyLocalReview.Calculate(Map(), 1);
        Assert.Equal(1, review.ModeD);
        Assert.Equal(0, review.MeanLogD!.Value, 12);
        Assert.Equal(0, review.SpreadDecades!.Value, 12);
    }

    [Fact]
    public void FieldFingerprintFollowsTheWeightsAndTheAxis()
    {
        var a = Map();
        double[] axis = [0.1, 1, 10, 100];
        string first = DosyGaussianField.Fingerprint(a, axis);
        // A freshly built identical map gives the same fingerprint; changing only the first axis
        // point changes it.
        Assert.Equal(first, DosyGaussianField.Fingerprint(Map(), axis));
        Assert.NotEqual(first, DosyGaussianField.Fingerprint(a, [0.2, 1, 10, 100]));
        var field = new DosyGaussianField { AxisMode = "DOSY", Axis = axis, InputSha256 = first };
        Assert.True(field.Matches(a, axis, "DOSY"));
        // A field matches only under the axis mode it was fitted on.
        Assert.False(field.Matches(a, axis, "MwOSY"));
    }

    [Fact]
    public void LogWidthsUseHalfTheDistanceToEachNeighbour() =>
        Assert.Equal([1, 1, 1], DosyGaussianField.LogWidths([1, 10, 100]).Select(v => Math.Round(v, 12)));

    [Fact]
    public void LayerGeometryEvaluatesTheMultiExponentialAttenuation()
    {
        // Two layers with amplitudes 2 and 1 and D 1 and 0.1, in units of 1e-9.
        var layer = new DosyLayerGeometry([0], [2, 1], [1, 0.1]);
        var y = layer.Evaluate([0, 1e9]);
        // At b = 0 the attenuation is the sum of amplitudes, 3.
        Assert.Equal(3, y[0], 12);
        // At b = 1e9 it is 2·e^−1 + e^−0.1, which checks that D is scaled by 1e-9.
        Assert.Equal(2 * Math.Exp(-1) + Math.Exp(-0.1), y[1], 12);
    }

    [Fact]
    public void StokesRadiusAndExpectedDAreInverse()
    {
        // The calibration supplies the reference viscosity at 298.15 K, so the radius conversion
        // can invert DRadius exactly.
        var map = Map(calibration: new() { ["ViscosityPaS"] = NativeScience.ReferenceViscosityPaS.ToString("R", System.Globalization.CultureInfo.InvariantCulture), ["ViscosityTemperatureK"] = "298.15" });
        double d = NativeScience.DRadius(3.5, 298.15);
        Assert.Equal(3.5, DosyReferenceReview.Radius(map, d, true)!.Value, 9);
        // When the flag is false, no radius is given.
        Assert.Null(DosyReferenceReview.Radius(map, d, false));
    }

    [Fact]
    public void MonoFitRecoversTheDiffusionOfASyntheticDecay()
    {
        double[] b = [0, 0.5, 1, 1.5, 2, 3];
        // A noise-free decay 4·exp(−0.8 b) must give back D 0.8 to four decimals and amplitude 4
        // to three.
        var fit = NativeScience.Fit(b, b.Select(x => 4 * Math.Exp(-0.8 * x)).ToArray(), true);
        Assert.Equal(0.8, fit.D, 4);
        Assert.Equal(4, fit.Amplitude, 3);
    }

    [Theory]
    [InlineData("1.5", 1.5)]
    [InlineData("x", double.NaN)]
    public void ReadParsesInvariantNumbersAndGivesNaNOtherwise(string raw, double expected) =>
        Assert.Equal(expected, NativeAnalysisService.Read(new Dictionary<string, string> { ["k"] = raw }, "k"));

    [Fact]
    public void DistributionMeasureKeepsAmplitudesWhenTheAxisIsMapped()
    {
        var measure = DistributionMeasure.FromIntegrated([1, 10, 100], [1, 2, 1], "D", "1e-9 m2/s", "input-response", "basis", 0, "log10");
        // The first upper edge is the geometric midpoint of 1 and 10, that is sqrt(10).
        Assert.Equal(Math.Sqrt(10), measure.UpperEdges[0]!.Value, 9);
        // Mapping x to 1e4/x gives masses 1e4, 1e3 and 1e2 in reversed order.
        var mass = DistributionMeasureAdapters.TransformMapped(measure, v => v.Select(x => 1e4 / x).ToArray(), "M", "Da", default, false);
        Assert.Equal(measure.Weights, mass.Weights);
        // Weights stay unchanged, and edges are reordered so each lower edge stays below its upper
        // edge.
        Assert.True(mass.LowerEdges[0] < mass.UpperEdges[0]);
        // The number average is the weighted mean (1e4·1 + 1e3·2 + 1e2·1) / 4 = 3025.
        Assert.Equal((1e4 + 2 * 1e3 + 1e2) / 4, mass.NumberAverage!.Value, 9);
        // |x − 10| + 1 maps 1, 10, 100 to 10, 1, 91, which is not monotonic, so the mapping is
        // rejected.
        Assert.Throws<InvalidDataException>(() => DistributionMeasureAdapters.TransformMapped(measure, v => v.Select(x => Math.Abs(x - 10) + 1).ToArray(), "M", "Da", default, false));
    }

    [Fact]
    public void ProposalRejectsARangeOtherThanTheProposedOne()
    {
        var proposal = new SampleDiffusionSupportProposal(0.1, 5, true, "sha", new([]), []);
        proposal.ValidateAppliedRange(0.1, 5);
        // The applied range must be exactly the proposed one; a maximum of 6 instead of 5 fails.
        Assert.Throws<InvalidDataException>(() => proposal.ValidateAppliedRange(0.1, 6));
    }

    [Fact]
    public void AutomaticSupportRefusesANonTrainRecipe()
    {
        var settings = new AnalysisSettings { AutomaticSupport = new AdaptiveDiffusionSupportOptions(), InversionMethod = "tikhonov" };
        // Automatic support refuses tikhonov and accepts train.
        Assert.Throws<InvalidOperationException>(() => AdaptiveDiffusionSupportPlanner.RequireCompatible(settings));
        settings.InversionMethod = "train";
        AdaptiveDiffusionSupportPlanner.RequireCompatible(settings);
    }

    [Fact]
    public void ProjectionStatisticsGiveProfileWeightedMoments()
    {
        var model = new DosyProjectionModel
        {
            Options = new DosyProjectionOptions(), AxisMode = "MwOSY", Axis = [100, 1000], InputSha256 = "x",
            Bands = [new("B1", "gaussian", 300, 2.5, .2, 1, [], false, false, false, false)], Profiles = [[1, 1]], Observed = [1, 1],
        };
        // A flat profile over masses 100 and 1000 gives a mean of 550.
        var stats = DosyProjectionStatistics.Calculate(model, 0, Map(), false);
        Assert.Equal(550, stats.Mean!.Value, 9);
        // Dispersity is (Σ M² / Σ M) / mean = (1e4 + 1e6) / 1100 / 550 ≈ 1.67.
        Assert.Equal((1e4 + 1e6) / 1100 / 550, stats.Dispersity!.Value, 9);
    }

    [Fact]
    public void AttenuationLinesFilterByDecisionAndHideNoiseUnlessAsked()
    {
        // Only the status and the SNR vary between these lines.
        DosyAttenuationLine Line(DosyAttenuationLayerStatus s, double snr) => new(0, 1, 1, ProjectionMode.LeftCrop, s, 5, 1, snr, "");
        var report = new DosyAttenuationReport(new DosyAttenuationOptions { MinimumSnr = 10 }, 0.01, [],
            [Line(DosyAttenuationLayerStatus.Included, 50), Line(DosyAttenuationLayerStatus.Omitted, 2), Line(DosyAttenuationLayerStatus.Omitted, 20)],
            new([]), new(ProjectionMode.LeftCrop, 0, []), new("f", "h"));
        // With a minimum SNR of 10, the omitted line at SNR 2 is hidden as noise and only the one
        // at 20 remains. Asking for noise shows both.
        Assert.Single(report.RenderLines(DosyAttenuationFilter.Omitted, false));
        Assert.Equal(2, report.RenderLines(DosyAttenuationFilter.Omitted, true).Length);
        // UI filter index 2 selects a filter that yields exactly one line.
        Assert.Single(report.RenderLines(DosyAttenuationUi.SelectedFilter(2), false));
    }
}

public class DosySupportReviewTests
{
    [Fact]
    public async Task SavedMapReopensFromItsFolderAndExportsOnlyBinsAboveThreshold()
    {
        var dir = Directory.CreateTempSubdirectory("dosy").FullName;
        try
        {
            double[] d = [0.1, 1];
            var map = new DosyMapResult
            {
                Project = new AnalysisProject(), Options = new DosyOptions(), Folder = "/elsewhere",
                Ppm = [1, 2], WidthPpm = [.5, .5], Excluded = [false, true], BValuesSi = [0, 1e9], Spectra = [[1, 1], [.5, .5]],
                MeasuredD = d, Weights = [1, 0.05, 1, 1],
            };
            await File.WriteAllTextAsync(Path.Combine(dir, DosyService.MapFileName), System.Text.Json.JsonSerializer.Serialize(map, JsonDefaults.Options));
            var loaded = await DosyService.LoadAsync(dir);
            Assert.Equal(Path.GetFullPath(dir), loaded.Folder);
            Assert.Equal(map.Weights, loaded.Weights);
            var csv = Path.Combine(dir, "map.csv");
            await DosyService.ExportCsvAsync(loaded, csv, "DOSY", false, false, default, 0.1, new AnalysisSettings());
            // Column 2 is excluded and the 0.05 weight is under 10 % of the largest: one row remains.
            Assert.Equal(2, (await File.ReadAllLinesAsync(csv)).Length);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void SupportReviewFlagsOnlyNonzeroEnds()
    {
        // Zero weight at both ends means the support is closed, so there are no notes.
        var closed = DistributionSupportReviewService.Evaluate([0.1, 1, 10], [0, 1, 0], null);
        Assert.Empty(closed.Notes);
        var open = DistributionSupportReviewService.Evaluate([0.1, 1, 10], [1, 2, 1], null);
        // Nonzero weight at both ends gives one note per open end.
        Assert.Equal(2, open.Notes.Length);
        // The lower end holds 1 of the total 1 + 2 + 1, that is 0.25.
        Assert.Equal(0.25, open.LowerEdgeFraction, 12);
        // Weights that are all zero are rejected.
        Assert.Throws<InvalidDataException>(() => DistributionSupportReviewService.Evaluate([0.1, 1], [0, 0], null));
    }
}
