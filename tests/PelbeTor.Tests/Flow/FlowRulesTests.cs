/*
 * Checks small rules of the flow analysis one at a time, using hand-made diagnoses instead of
 * spectra. It covers path comparison and request keys, revision folder mapping, a conclusion's
 * percent change and displayed models, and which series a trend figure includes. It also covers
 * the noise whiteness check and validation of the automatic convection assessment.
 */
using System.Numerics;
using PelbeTor.Core;
using static PelbeTor.Tests.Flow.FlowTestData;

namespace PelbeTor.Tests.Flow;

public class FlowRulesTests
{
    /// <summary>
    /// An empty root never matches, while a trailing separator and letter case do not stop a match.
    /// </summary>
    [Theory]
    [InlineData("/data/resin", "/data/resin/", true)]
    [InlineData("/data/resin", "/DATA/Resin", true)]
    [InlineData("/data/resin", "/data/other", false)]
    [InlineData("", "/data/resin", false)]
    public void SameRoot_ignores_trailing_separator_and_case(string a, string b, bool expected)
        => Assert.Equal(expected, ControlDiffusionService.SameRoot(a, b));

    [Fact]
    public void Key_ignores_root_spelling_and_follows_request_changes()
    {
        var a = new FlowInput("/data/resin", new AnalysisSettings(), [], 0.035, null);
        // Only the spelling of the root differs here, so the keys must agree, while a different
        // half-width must change the key.
        Assert.Equal(ConvectionDataService.Key(a), ConvectionDataService.Key(a with { DataRoot = "/data/resin/" }));
        Assert.NotEqual(ConvectionDataService.Key(a), ConvectionDataService.Key(a with { HalfWidthPpm = 0.05 }));
        // a with { } is a value-equal copy and matches; a null context never does.
        Assert.True(ControlDiffusionService.ContextMatches(a with { }, a));
        Assert.False(ControlDiffusionService.ContextMatches(null, a));
    }

    [Theory]
    [InlineData("/r/run1/component_revisions/rev2", "/r/run1")]
    [InlineData("/r/run1", "/r/run1")]
    [InlineData("/r/run1/other/rev2", "/r/run1/other/rev2")]
    public void OriginalDirectory_maps_revisions_to_their_result(string folder, string expected)
        => Assert.Equal(Path.GetFullPath(expected), ComponentRevisionService.OriginalDirectory(folder));

    [Fact]
    public void Conclusion_measures_D_change_from_shortest_to_longest_delta()
    {
        // The rows are out of order and one D is NaN: the 50 ms row (0.5) and the 200 ms row (0.6)
        // give (0.6 − 0.5)/0.5 = 20 %, and a single ramp leaves no trend, so NaN.
        var d = Diagnosis("P", 1.2, "convection_supported", ramps: [RampRow(200, 0.6), RampRow(50, 0.5), RampRow(100, double.NaN)]);
        Assert.Equal(20, FlowConclusion.From(d).PercentChange, 6);
        Assert.True(double.IsNaN(FlowConclusion.From(Diagnosis("P", 1.2, "inconclusive", ramps: [RampRow(50, 0.5)])).PercentChange));
    }

    [Fact]
    public void Conclusion_with_an_undefined_trend_survives_a_json_round_trip()
    {
        var c = FlowConclusion.From(Diagnosis("P", 1.2, "inconclusive", ramps: [RampRow(50, 0.5)]));
        // Default System.Text.Json options reject NaN, so this round trip holds only if
        // FlowConclusion's serialization carries a NaN percent change.
        var back = System.Text.Json.JsonSerializer.Deserialize<FlowConclusion>(System.Text.Json.JsonSerializer.Serialize(c))!;
        Assert.True(double.IsNaN(back.PercentChange));
        Assert.Equal(c.Title("en"), back.Title("en"));
    }

    [Fact]
    public void ModelsForDisplay_keeps_only_converged_included_models_with_held_out_ramps()
    {
        var ok = Model("diffusion_only");
        // Each rejected model breaks one rule: not converged, excluded, or carrying no leave-out
        // fits.
        var d = Diagnosis("P", 1.2, "convection_supported", models: [ok, Model("a", converged: false), Model("b", excluded: true), Model("c", leaveOut: 0)]);
        Assert.Equal([ok], FlowConclusion.ModelsForDisplay(d));
    }

    [Fact]
    public void Trend_leaves_out_standards_unless_asked()
    {
        // TMS is marked as a reference, so it is the series dropped when standards are not
        // requested.
        var audit = Audit("/x", Diagnosis("P", 1.2, "inconclusive", ramps: [RampRow(50, 0.5)]), Diagnosis("TMS", 0, "inconclusive", reference: true));
        Assert.Single(FlowFigures.Trend(audit, false, "en").Series);
        Assert.Equal(2, FlowFigures.Trend(audit, true, "en").Series.Length);
    }

    [Fact]
    public void Noise_estimate_passes_white_noise_and_rejects_correlated_noise()
    {
        var random = new Random(7);
        double G() => Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
        // Independent unit normals on each channel, so the estimated sigma should be close to 1.
        var white = Enumerable.Range(0, 8192).Select(_ => new Complex(G(), G())).ToArray();
        var (sigma, passed, _) = FlowNoise.Estimate(white, 0.5);
        Assert.True(passed);
        Assert.InRange(sigma, 0.9, 1.1);
        double re = 0, im = 0;
        // A running sum of white noise is strongly correlated from point to point and must fail;
        // 40 points are too few to estimate at all.
        var walk = white.Select(z => new Complex(re += z.Real, im += z.Imaginary)).ToArray();
        Assert.False(FlowNoise.Estimate(walk, 0.5).Passed);
        Assert.Throws<ArgumentException>(() => FlowNoise.Estimate(white[..40], 0.5));
    }

    [Fact]
    public void Automatic_assessment_validation_refuses_missing_signals_and_sources()
    {
        var audit = Audit("/x", Diagnosis("P", 1.2, "no_detectable_convection"));
        var assessment = AutomaticConvectionAssessment.From(audit);
        Assert.Equal("no_detectable_convection", assessment.Signals[0].State);
        // The assessment built from this audit fails validation, and so does a copy with its
        // signals emptied and one source added.
        Assert.Throws<InvalidDataException>(assessment.Validate);
        Assert.Throws<InvalidDataException>((assessment with { Signals = [], Sources = [new("f", "0", 1)] }).Validate);
    }
}
