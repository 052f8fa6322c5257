/*
 * Builds a synthetic screened DOSY map from two known Gaussian populations, then checks that the
 * Gaussian field fitter and the projection fitter recover them. The field must give one component
 * per population at its ppm, log D and σ. The projection must give one band per population with
 * its share of the area. Exported results must reopen through the program's loaders, only columns
 * routed continuous may feed the field, and a requested band count or a mismatched axis must be
 * honoured or rejected.
 */
using PelbeTor.Core;

namespace PelbeTor.Tests.Dosy;

public class DosyFieldTests
{
    // Two populations (ppm, D 1e-9 m²/s, height): Gaussian in ppm (σ 0.06) and in log10 D (σ 0.1).
    static readonly (double Ppm, double D, double Height)[] Made = [(1.5, 0.1, 1), (3.2, 2, 0.5)];

    /// <summary>
    /// A screened map made from known populations: weights = density × log width on a log D grid,
    /// spectra from those weights. Columns with signal are routed <paramref name="route"/>(population),
    /// the empty ones "noise".
    /// </summary>
    static DosyMapResult Map(Func<int, string>? route = null, bool screened = true)
    {
        route ??= _ => "continuous";
        // 151 chemical-shift points from 1 to 4 ppm in 0.02 steps (1 + 0.02 × 150 = 4), which
        // brackets both populations at 1.5 and 3.2.
        var ppm = Enumerable.Range(0, 151).Select(j => 1 + .02 * j).ToArray();
        // 64 log-spaced D values spanning three decades, from 10^-2 (i = 0) to 10^1 (i = 63). This
        // puts log10 0.1 = -1 and log10 2 ≈ 0.30 well inside the grid.
        var d = Enumerable.Range(0, 64).Select(i => Math.Pow(10, -2 + 3.0 * i / 63)).ToArray();
        var widths = DosyGaussianField.LogWidths(d);
        double[] b = [5e7, 3e8, 8e8, 1.5e9, 3e9];
        var weights = new double[ppm.Length * d.Length];
        var columns = new DosyAttenuationColumn[ppm.Length];
        for (int j = 0; j < ppm.Length; j++)
        {
            for (int i = 0; i < d.Length; i++)
                weights[j * d.Length + i] = Made.Sum(p => Density(p, ppm[j], d[i])) * widths[i];
            // The index of the population closest in ppm is what the route function receives.
            int nearest = Enumerable.Range(0, Made.Length).MinBy(k => Math.Abs(Made[k].Ppm - ppm[j]));
            // A column counts as signal when some population's density at its own D exceeds 1e-3.
            // For the first population (height 1) that needs ((ppm − 1.5)/0.06)² < 2 ln 1000 ≈
            // 13.8, so |ppm − 1.5| < about 0.22 ppm. Columns outside both such windows become
            // "noise".
            bool signal = Made.Any(p => Density(p, ppm[j], p.D) > 1e-3);
            columns[j] = new(j, ppm[j], signal ? route(nearest) : "noise", signal ? "" : "low_snr", signal ? 100 : 1, 5, 0, [], "", "");
        }
        return new DosyMapResult
        {
            Project = new AnalysisProject(), Options = new DosyOptions(), Ppm = ppm, WidthPpm = ppm.Select(_ => .02).ToArray(),
            Excluded = new bool[ppm.Length], BValuesSi = b, MeasuredD = d, Weights = weights, InputManifestSha256 = "made",
            Spectra = b.Select(v => Enumerable.Range(0, ppm.Length).Select(j => Enumerable.Range(0, d.Length).Sum(i => weights[j * d.Length + i] * Math.Exp(-v * d[i] * 1e-9))).ToArray()).ToArray(),
            Attenuation = screened ? new DosyAttenuationReport(new DosyAttenuationOptions(), .01, columns, [], new([]), new(ProjectionMode.LeftCrop, 0, []), new("", "")) : null,
        };
    }

    /// <summary>
    /// Height times a Gaussian in ppm (σ 0.06) times a Gaussian in log10 D (σ 0.1); at a
    /// population's own ppm and D it equals its height.
    /// </summary>
    static double Density((double Ppm, double D, double Height) p, double ppm, double d) =>
        p.Height * Math.Exp(-.5 * Math.Pow((ppm - p.Ppm) / .06, 2) - .5 * Math.Pow((Math.Log10(d) - Math.Log10(p.D)) / .1, 2));

    // Share of the projected density each made population carries.
    static double[] MadeFractions(DosyMapResult map)
    {
        // Both populations sit well inside the grid with the same shape, so their summed densities
        // scale with height. Heights 1 and 0.5 give fractions of about 2/3 and 1/3.
        var area = Made.Select(p => map.Ppm.Sum(x => map.MeasuredD.Sum(d => Density(p, x, d)))).ToArray();
        return area.Select(a => a / area.Sum()).ToArray();
    }

    [Fact]
    public void FieldFitFindsOneComponentPerPopulationAtItsPpmAndD()
    {
        // With both flags false the axis is the measured D grid itself.
        var map = Map(); var axis = map.Axis("DOSY", false, false);
        var field = DosyFieldFitter.Fit(map, axis, "DOSY", new DosyFieldOptions(), null, default);
        field.Validate();
        Assert.True(field.Matches(map, axis, "DOSY"));
        Assert.Equal(2, field.Components.Length);
        foreach (var p in Made)
        {
            // Exactly one component must lie within 0.05 ppm of each population, so a split or a
            // merged component fails.
            var c = Assert.Single(field.Components, c => Math.Abs(c.Ppm - p.Ppm) < .05);
            // The centre must agree to one decimal place in log10: -1 for D 0.1 and about 0.30 for
            // D 2.
            Assert.Equal(Math.Log10(p.D), c.Log10Q, 1);
            // The width must recover the σ of 0.06 used in Density, to two decimals.
            Assert.Equal(.06, c.SigmaPpm, 2);
            Assert.True(c.MinimumPpm <= p.Ppm && p.Ppm <= c.MaximumPpm && c.MaximumPpm - c.MinimumPpm < 1);
        }
        // The field must reproduce the map's weights to within 5 % relative error.
        Assert.True(field.RelativeError <= .05);
    }

    [Fact]
    public void ProjectionFitGivesOneBandPerPopulationWithTheMadeAreaFractions()
    {
        var map = Map(); var axis = map.Axis("DOSY", false, false);
        var model = DosyProjectionFitter.Fit(map, axis, "DOSY", new DosyProjectionOptions(), null, default, null, "original");
        model.Validate(map, axis, "DOSY", null, "original");
        Assert.Equal(2, model.Bands.Length);
        var made = MadeFractions(map);
        for (int k = 0; k < Made.Length; k++)
        {
            var band = model.Bands[k];   // bands are named in axis order, as the populations are listed
            Assert.Equal(Math.Log10(Made[k].D), band.LogCenter, 1);
            // Each band's area fraction must match MadeFractions within 0.02, that is about 0.67
            // and 0.33.
            Assert.Equal(made[k], band.AreaFraction, .02);
            Assert.Equal("gaussian", band.Kind);
            Assert.Contains(band.Peaks, p => Math.Abs(p.Ppm - Made[k].Ppm) < .03);
        }
        // The band fractions must cover the whole projection, summing to 1 within 0.02.
        Assert.Equal(1, model.Bands.Sum(b => b.AreaFraction), .02);
        Assert.Equal(DosyProjectionOptions.CurrentProtocol, model.Options.DecompositionProtocol);
    }

    [Fact]
    public async Task ExportedFieldAndProjectionReopenThroughTheProgramsLoads()
    {
        var map = Map(); var axis = map.Axis("DOSY", false, false);
        var field = DosyFieldFitter.Fit(map, axis, "DOSY", new DosyFieldOptions(), null, default);
        // Here the projection is fitted from the field, tagged "model", which the reloaded
        // projection must keep.
        var model = DosyProjectionFitter.Fit(map, axis, "DOSY", new DosyProjectionOptions(), null, default, field, "model");
        // The folder is created unique per run and removed in finally, even when an assertion
        // fails.
        var folder = Directory.CreateTempSubdirectory("pelbetor-field-").FullName;
        try
        {
            await field.ExportAsync(map, folder, new AnalysisSettings(), false, false);
            await model.ExportAsync(map, folder, new AnalysisSettings(), 0, null, field, false);
            // The open dialogs filter on exactly these names.
            var reopened = await DosyService.LoadGaussianFieldAsync(Path.Combine(folder, "gaussian_field.json"));
            Assert.True(reopened.Matches(map, axis, "DOSY"));
            // Components must round-trip element by element through the JSON file.
            Assert.Equal(field.Components, reopened.Components);
            var projection = await DosyProjectionModel.LoadAsync(Path.Combine(folder, "projection_bands.json"), map, axis, "DOSY", reopened, "model");
            // Band ids and log centres must survive the round trip in order.
            Assert.Equal(model.Bands.Select(b => (b.Id, b.LogCenter)), projection.Bands.Select(b => (b.Id, b.LogCenter)));
            Assert.Equal("model", projection.SourceRepresentation);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void FieldNeedsAContinuousColumnAndLeavesDiscreteOnesToTheirBand()
    {
        var unscreened = Map(screened: false);
        // Without a screen there are no routes to read, so the field fit refuses.
        Assert.Throws<InvalidOperationException>(() => DosyFieldFitter.Fit(unscreened, unscreened.MeasuredD, "DOSY", new DosyFieldOptions(), null, default));
        var discrete = Map(_ => "discrete");
        // When every signal column is routed discrete, there is no continuous column to model and
        // the fit refuses.
        Assert.Throws<InvalidOperationException>(() => DosyFieldFitter.Fit(discrete, discrete.MeasuredD, "DOSY", new DosyFieldOptions(), null, default));

        // The second population sits on discrete columns: the field models only the first, and the
        // projection band of the second is marked discrete.
        var mixed = Map(k => k == 0 ? "continuous" : "discrete");
        var field = DosyFieldFitter.Fit(mixed, mixed.MeasuredD, "DOSY", new DosyFieldOptions(), null, default);
        // The single component must sit at the first population's 1.5 ppm, to two decimals.
        Assert.Equal(Made[0].Ppm, Assert.Single(field.Components).Ppm, 2);
        var model = DosyProjectionFitter.Fit(mixed, mixed.MeasuredD, "DOSY", new DosyProjectionOptions(), null, default, null, "original");
        // Bands follow axis order: the continuous population gives a gaussian band and the
        // discrete one a discrete band.
        Assert.Equal(["gaussian", "discrete"], model.Bands.Select(b => b.Kind));
    }

    [Fact]
    public void ProjectionHonoursARequestedBandCountAndRejectsAForeignAxis()
    {
        var map = Map();
        // With Components = 1 only one band is fitted, and it lands on the first population
        // (height 1 against 0.5).
        var one = DosyProjectionFitter.Fit(map, map.MeasuredD, "DOSY", new DosyProjectionOptions { Components = 1 }, null, default, null, "original");
        var band = Assert.Single(one.Bands);
        Assert.Equal(Math.Log10(Made[0].D), band.LogCenter, 1);   // the most prominent population first
        Assert.Equal("review_residuals", one.Status);
        // The second population, about a third of the area, stays unexplained, so more than 0.2 is
        // left unassigned and the status asks for a residual review.
        Assert.True(one.UnassignedAreaFraction > .2);
        // An axis one point shorter than the map's 64-point D grid does not match it and is
        // rejected.
        Assert.Throws<ArgumentException>(() => DosyProjectionFitter.Fit(map, map.MeasuredD[1..], "DOSY", new DosyProjectionOptions(), null, default, null, "original"));
    }
}
