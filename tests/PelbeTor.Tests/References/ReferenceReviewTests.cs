/*
 * Tests the review and propagation of internal reference choices: solvent spelling, suggestions
 * from a scan, sealed reviews for catalogue and custom radii, and carrying a confirmed reference
 * to another ramp. It ends with an end-to-end factor run on generated CDCl3 ramps. Candidate and
 * Scan build in-memory scans from a catalogue id, a ppm and a spectrum index, without reading any
 * spectra.
 */
using PelbeTor.Core;
using PelbeTor.Tests.Spectra;

namespace PelbeTor.Tests.References;

public class ReferenceReviewTests
{
    /// <summary>
    /// The catalogue entry is looked up by id, and Single throws if the id is absent. The solvent
    /// is always marked as matching.
    /// </summary>
    static ReferenceCandidate Candidate(string id, double ppm, int index, bool overlaps = false) => new()
    {
        Definition = InternalReferenceCatalogue.All.Single(d => d.Id == id),
        Ppm = ppm, SpectrumIndex = index, SolventMatches = true, OverlapsAnalyte = overlaps
    };

    /// <summary>
    /// A proton CDCl3 scan over experiments 10 to 11, process 1.
    /// </summary>
    static ReferenceScan Scan(string root, params ReferenceCandidate[] candidates) => new()
    {
        Sample = new SampleConfiguration { DataRoot = root, ExperimentExpression = "10-11", ProcessNumber = 1 },
        IsProton = true, Solvent = "CDCl3", Candidates = candidates
    };

    /// <summary>
    /// Names are trimmed, case is folded, and Chloroform-d maps to CDCl3. Unknown names are kept as
    /// given, and empty stays empty.
    /// </summary>
    [Theory]
    [InlineData("cdcl3", "CDCl3")]
    [InlineData(" Chloroform-d ", "CDCl3")]
    [InlineData("D2O", "D2O")]
    [InlineData("", "")]
    [InlineData("Acetone", "Acetone")]
    public void Solvents_normalize_to_one_spelling(string raw, string expected) =>
        Assert.Equal(expected, InternalReferenceCatalogue.NormalizeSolvent(raw));

    [Fact]
    public void Suggestions_propose_only_unique_usable_matches_in_a_proton_CDCl3_scan()
    {
        var ttms = Candidate("ttms-lab", 0.2, 5);
        // One TTMS plus a CDCl3 line gives TTMS as primary and a control. Two TTMS candidates are
        // ambiguous. An overlapping candidate, or a D2O scan, gives no primary.
        var one = ReferenceSuggestions.Create(Scan("/r", ttms, Candidate("cdcl3", 7.26, 900)));
        Assert.Same(ttms, one.Primary);
        Assert.NotNull(one.Control);
        var two = ReferenceSuggestions.Create(Scan("/r", ttms, Candidate("ttms-lab", 0.23, 7)));
        Assert.Null(two.Primary);
        Assert.True(two.Ambiguous);
        var overlapping = ReferenceSuggestions.Create(Scan("/r", Candidate("ttms-lab", 0.2, 5, overlaps: true)));
        Assert.Null(overlapping.Primary);
        Assert.Null(ReferenceSuggestions.Create(new ReferenceScan { IsProton = true, Solvent = "D2O", Candidates = [ttms] }).Primary);
    }

    /// <summary>
    /// 3.6504 still counts as the catalogue radius but 3.70 does not, so the tolerance lies between
    /// 0.0004 and 0.05 Å.
    /// </summary>
    [Theory]
    [InlineData(3.65, true)]
    [InlineData(3.6504, true)]
    [InlineData(3.70, false)]
    public void Catalogue_protocol_needs_the_catalogue_radius(double radius, bool expected) =>
        Assert.Equal(expected, ReferenceReview.UsesCatalogueRadius(Candidate("ttms-lab", 0.2, 5), radius));

    [Fact]
    public void Confirmed_review_validates_for_its_point_and_detects_tampering()
    {
        var scan = Scan("/data/resin", Candidate("ttms-lab", 0.2, 5));
        // The catalogue protocol accepts empty radius evidence and labels the selection TTMS.
        var selection = ReferenceReview.ConfirmCatalogueProtocol(scan, scan.Candidates[0], 3.65, "", true, null);
        Assert.Equal("TTMS", selection.Label);
        Assert.True(selection.Review!.Accepted);
        selection.Review.RequestedPrimary = true;   // role is outside the seal
        selection.Review.Validate(scan.Sample, selection, requireReady: true);
        // ValidateSummary returns the same summary the review stored.
        Assert.Equal(selection.Review.Summary, selection.Review.ValidateSummary(scan.Sample, selection));

        // A saved and reloaded review (JSON round trip) still validates: the seal survives persistence.
        var reloaded = AnalysisRunner.Clone(selection);
        reloaded.Review!.Validate(scan.Sample, reloaded, requireReady: true);

        // Moving the ppm, or editing the radius evidence after restoring it, invalidates the
        // review.
        selection.Ppm = 0.25;
        Assert.Throws<InvalidOperationException>(() => selection.Review.Validate(scan.Sample, selection));
        selection.Ppm = 0.2;
        selection.Review.RadiusEvidence = "edited";
        Assert.Throws<InvalidOperationException>(() => selection.Review.Validate(scan.Sample, selection));
    }

    [Fact]
    public void Custom_radius_needs_a_source_and_every_confirmation_needs_acknowledgement()
    {
        var scan = Scan("/data/resin", Candidate("tms", 0.0, 3));
        // A custom radius of 2.5 needs a longer source and an acknowledgement. The catalogue
        // protocol refuses it outright, and Confirm records CustomAlgorithm instead.
        Assert.Throws<InvalidOperationException>(() => ReferenceReview.Confirm(scan, scan.Candidates[0], 2.5, "short", true, null));
        Assert.Throws<InvalidOperationException>(() => ReferenceReview.Confirm(scan, scan.Candidates[0], 2.5, "Literature source, 25 °C", false, null));
        Assert.Throws<InvalidOperationException>(() => ReferenceReview.ConfirmCatalogueProtocol(scan, scan.Candidates[0], 2.5, "", true, null));
        var ok = ReferenceReview.Confirm(scan, scan.Candidates[0], 2.5, "Literature source, 25 °C", true, null);
        Assert.Equal(ReferenceReview.CustomAlgorithm, ok.Review!.AlgorithmVersion);
    }

    [Fact]
    public void Propagation_takes_the_unique_match_and_replaces_the_same_label_once()
    {
        var sourceScan = Scan("/data/a", Candidate("ttms-lab", 0.20, 5));
        // The extraction window is centred at 0.21, 0.01 above the source peak at 0.20.
        var reference = ReferenceReview.ConfirmCatalogueProtocol(sourceScan, sourceScan.Candidates[0], 3.65, "", true,
            new ReferenceExtractionSpec { CenterPpm = 0.21, HalfWidthPpm = 0.02 });
        reference.IsPrimary = true;
        var target = Scan("/data/b", Candidate("ttms-lab", 0.22, 8));
        // The target peak at 0.22 is within the 0.05 reach, so index 8 is taken and the window
        // moves to 0.23.
        var resolved = ReferencePropagation.Resolve(target, reference, 0.05, "batch", sourceScan.Sample);
        Assert.Equal(8, resolved.SpectrumIndex);
        Assert.Equal(0.23, resolved.Extraction!.CenterPpm, 10);   // window keeps its offset from the peak
        resolved.Review!.Validate(target.Sample, resolved);

        var destination = target.Sample;
        // The destination holds a lowercase "ttms" and a CDCl3 entry, both primary, plus a pending
        // error. Apply replaces the same-label entry ignoring case, leaves a single primary and
        // clears the errors.
        destination.References.Add(new ReferenceSelection { Label = "ttms", IsPrimary = true });
        destination.References.Add(new ReferenceSelection { Label = "CDCl3", IsPrimary = true });
        destination.ReferenceAssignmentErrors["TTMS"] = "pending";
        ReferencePropagation.Apply(destination, resolved);
        Assert.Single(destination.References, r => r.IsPrimary);
        Assert.Single(destination.References, r => r.Label.Equals("TTMS", StringComparison.OrdinalIgnoreCase));
        Assert.Empty(destination.ReferenceAssignmentErrors);

        // Two candidates within reach, or none, make Resolve throw instead of picking one.
        var ambiguous = Scan("/data/c", Candidate("ttms-lab", 0.21, 8), Candidate("ttms-lab", 0.19, 9));
        Assert.Throws<InvalidOperationException>(() => ReferencePropagation.Resolve(ambiguous, reference, 0.05, "batch", sourceScan.Sample));
        Assert.Throws<InvalidOperationException>(() => ReferencePropagation.Resolve(Scan("/data/d"), reference, 0.05, "batch", sourceScan.Sample));
    }

    [Fact]
    public void A_manual_reference_propagates_to_a_second_CDCl3_ramp_and_gives_the_factor_there()
    {
        // Made CDCl3 ramps: resin at 1.3 ppm and a standard whose D is what 3.65 Å gives, over 1.2.
        var profile = new CalibrationProfile { Name = "test", Source = "fixture", ProbeName = "test", PulseProgram = "stebpgp1s1d", GradientShape = "SMSQ10.100", Method = "reference", Coefficient = 0.3 };
        // The standard diffuses 1.2 times slower than 3.65 Å predicts at 298 K, so expected over
        // measured D gives a factor of 1.2.
        double standardD = NativeScience.DRadius(3.65, 298) / 1.2;
        // Returns the one-based index of the axis point nearest to ppm.
        int At(string root, double ppm) { var axis = new BrukerSpectrumService().Load(root, 1, 1).Ppm; return Enumerable.Range(0, axis.Length).MinBy(i => Math.Abs(axis[i] - ppm)) + 1; }
        SampleConfiguration Ramp(double standardPpm, int seed)
        {
            var root = BrukerFixture.DiffusionRamp([(1.3, 0.6, 1), (standardPpm, standardD, 0.5)], 0.3, noise: 1e-4, seed: seed);
            return new() { DataRoot = root, ExperimentExpression = "1-12", ProcessNumber = 1, Peaks = [new PeakSelection { Label = "resin", Ppm = 1.3, SpectrumIndex = At(root, 1.3), Enabled = true }] };
        }
        // The source has its standard at 0.20 ppm and the target at 0.21, inside the 0.05 reach.
        var source = Ramp(0.20, 1);
        var target = Ramp(0.21, 2);
        int index = At(source.DataRoot, 0.20);
        // The index is one-based, so the ppm is read at index - 1.
        var reference = new ReferenceSelection { Label = "TTMS", SpectrumIndex = index, Ppm = new BrukerSpectrumService().Load(source.DataRoot, 1, 1).Ppm[index - 1], KnownRadiusAngstrom = 3.65, IsPrimary = true };
        reference.Review = ReferenceReview.Manual(source, reference, "Laboratory protocol, standard in CDCl3", "CDCl3 at 298 K, inert towards the resin", true);

        var resolved = ReferencePropagation.Resolve(InternalReferenceRecognition.Scan(target, null, profile), reference, 0.05, "batch", source);
        ReferencePropagation.Apply(target, resolved);
        var project = new AnalysisProject { Sample = target, Settings = { CustomCalibration = profile } };
        var state = new NativeAnalysisService().Compute(project, AnalysisRunner.CreateJob(project, new RunRecord { RunId = Guid.NewGuid() }));
        // The run on the target ramp must recover the factor 1.2 built into the generated
        // standard, within 0.01.
        Assert.Equal(1.2, state.ReferenceFactor, 0.01);
    }
}
