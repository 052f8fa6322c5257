/*
 * Covers the pure guidance helpers with hand-built inputs. Reference candidates must map back to
 * their catalogue definition, and region matches must apply the scan offset and padding. Each grid
 * inversion method must have a guide, and the configuration warnings and projection review text
 * are checked as well.
 */
using PelbeTor.Core;

namespace PelbeTor.Tests.Assistant;

public sealed class ReferenceCandidateTests
{
    [Fact]
    public void ReferenceCandidatesNearFocusMapBackToTheirDefinition()
    {
        var ttms = InternalReferenceCatalogue.All.Single(d => d.Id == "ttms-lab");
        var scan = new ReferenceScan
        {
            IsProton = true, Solvent = "CDCl3",
            Candidates = [new ReferenceCandidate { Definition = ttms, Ppm = 0.201, WidthPpm = 0.01, SolventMatches = true }],
        };
        // The focus 0.18 is 0.021 ppm from the candidate at 0.201, inside the 0.04 tolerance.
        var candidate = Assert.Single(ReferenceGuidance.Candidates(scan, "en", 0.18));
        Assert.Equal("candidate", candidate.State);
        Assert.Same(ttms, ReferenceGuidance.Definition(candidate));
        Assert.Empty(ReferenceGuidance.Candidates(scan, "en", 0.5));                                  // outside max(0.04, width)
        // With the solvent left empty, no candidate is offered.
        Assert.Empty(ReferenceGuidance.Candidates(new ReferenceScan { IsProton = true, Solvent = "", Candidates = scan.Candidates }, "en", 0.2));
        // A candidate with a REGION_ id has no reference definition, so Definition returns null.
        Assert.Null(ReferenceGuidance.Definition(new AssistantCandidate("REGION_x", "x", "candidate", [1], "s", [])));
    }
}

public sealed class SpectralAssignmentAdviceTests
{
    /// <summary>
    /// Builds a ¹H/CDCl3 region with 0.02 ppm padding. The runtime flag decides whether it may
    /// become a candidate.
    /// </summary>
    private static StructuralRegion Region(string id, string group, double min, double max, bool runtime = true) =>
        new(id, group, "1H", "CDCl3", min, max, 0.02, id, id, "", "", "", "", "SRC", runtime, false);

    [Fact]
    public void MatchesUseOffsetAndPaddingAndCandidatesTakeOnePerGroup()
    {
        RegionMatch Match(StructuralRegion r, string state, double peak) => new(r, state, [new RegionPeak(peak, 1, 1)], [], 1, 1);
        // The scan's offset of 0.05 ppm is subtracted from the focus before the windows are
        // compared.
        var scan = new RegionScan("id", 1, "1H", "CDCl3", [new RegionPeak(7.29, 1, 1), new RegionPeak(3.6, 1, 1)],
        [
            Match(Region("ARO_a", "aromatic", 7.20, 7.24), "weak_feature", 7.29),
            Match(Region("ARO_b", "aromatic", 7.22, 7.26), "candidate", 7.29),
            Match(Region("DOC", "other", 7.0, 7.5, runtime: false), "candidate", 7.29),
            Match(Region("ETHER", "ether", 3.5, 3.7), "candidate", 3.6),
        ], 0.05, "c", "s", "src", "loc");
        // 7.30 − 0.05 = 7.25 lies in 7.20–7.24 widened by 0.02.
        Assert.Equal(["ARO_a", "ARO_b", "DOC"], SpectralAssignmentAdvice.Matches(scan, 7.30).Select(m => m.Region.Id));
        // A null focus returns all four matches unfiltered.
        Assert.Equal(4, SpectralAssignmentAdvice.Matches(scan, null).Length);
        var candidate = Assert.Single(SpectralAssignmentAdvice.Candidates(scan, "en", 7.30));
        // Within the aromatic group the "candidate" ARO_b is chosen over the weak ARO_a. DOC,
        // built with runtime false, is not offered.
        Assert.Equal("ARO_b", candidate.Id);
        // 3.6 ppm is the observed peak nearest 3.9; 7.29 is far away.
        Assert.Equal(3.6, SpectralAssignmentAdvice.NearestPeak(scan, 3.9)!.ObservedPpm);
    }
}

public sealed class InversionGuidanceTests
{
    [Fact]
    public void EveryGridMethodHasAGuide()
    {
        // Each grid method's guide must carry that method's own name.
        Assert.All(InversionSettings.GridMethods, m => Assert.Equal(m, InversionGuidance.Get(m).Name));
        Assert.Throws<KeyNotFoundException>(() => InversionGuidance.Get("unknown"));
    }

    [Theory]
    [InlineData("tikhonov", 0.01, 3, "No warnings")]
    [InlineData("tikhonov", 0.0, 3, "positive α")]
    [InlineData("group_sparse", 0.01, 1, "fewer than two")]
    [InlineData("nnls", 0.0, 0, "No signal is enabled")]
    public void WarningsFollowTheConfiguration(string method, double alpha, int peaks, string expected) =>
        Assert.Contains(expected, InversionGuidance.Warnings(new AnalysisSettings { InversionMethod = method, AlphaMode = "manual", RegularizationAlpha = alpha }, peaks, "en"));
}

public sealed class DosyGuidanceTextTests
{
    [Fact]
    public void ProjectionReviewFlagsBandsAndOldProtocols()
    {
        // A null model reviews to an empty string, as does a null figure review below.
        Assert.Equal("", ProjectionGuidance.Review(null, "en"));
        var model = new DosyProjectionModel
        {
            Options = new DosyProjectionOptions { DecompositionProtocol = "lateral-modes-v1" }, AxisMode = "DOSY", Axis = [1, 2], InputSha256 = "x",
            Bands = [new DosyProjectionBand("B1", "gaussian", 1, 0, 0.1, 0.6, [], Overlap: true, Boundary: false, IsCensoredContinuous: false, IsMixture: false)],
        };
        // The old "lateral-modes-v1" protocol must prompt a refit, and band B1, marked Overlap,
        // must be named as overlapping another band.
        string review = ProjectionGuidance.Review(model, "en");
        Assert.Contains("refit", review);
        Assert.Contains("Band B1", review);
        Assert.Contains("overlaps another band", review);
        Assert.Equal("", DosyFieldGuidance.FigureReview(null, "en"));
    }
}
