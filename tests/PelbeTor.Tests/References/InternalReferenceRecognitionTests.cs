/*
 * Tests recognition of internal reference lines in synthetic diffusion ramps: peak finding,
 * attenuation fitting, analyte overlap, solvent matching, and the suggestion built from a scan.
 * Frames gives eight experiments at 10 to 80 % gradient, so k alone sets how fast the lines fade.
 * The sine term adds reproducible pseudo-noise of amplitude 0.5.
 */
using PelbeTor.Core;

namespace PelbeTor.Tests.References;

public class InternalReferenceRecognitionTests
{
    // Lorentzians (by default one at 0.20 ppm, TTMS) over deterministic noise, decaying as exp(-k·(G/100)²), on -0.5..0.5 ppm.
    static ReferenceFrame[] Frames(double k, string solvent = "CDCl3", double spacing = 0.0025, params double[] lines)
    {
        // With no lines passed, one line is placed at 0.20 ppm.
        lines = lines.Length == 0 ? [0.20] : lines;
        // 1/spacing points start at -0.5. With the default 0.0025 this is 400 points, ending at
        // 0.4975.
        var ppm = Enumerable.Range(0, (int)Math.Round(1 / spacing)).Select(i => -0.5 + spacing * i).ToArray();
        return Enumerable.Range(1, 8).Select(step =>
        {
            double g = 10 * step;
            // For k = 3 the last frame (G = 80) has 1000·exp(-1.92) ≈ 147, a clear but incomplete
            // decay.
            double amplitude = 1000 * Math.Exp(-k * Math.Pow(g / 100, 2));
            // Each line is a Lorentzian with a 0.004 ppm half width, and overlapping lines simply
            // add.
            var y = ppm.Select((p, i) => lines.Sum(at => amplitude / (1 + Math.Pow((p - at) / 0.004, 2))) + 0.5 * Math.Sin(i * 12.9898 + step)).ToArray();
            return new ReferenceFrame(
                new NumericExperimentInfo { Number = 10 + step, GradientPercent = g, ObservedNucleus = "1H", Solvent = solvent, PulseProgram = "ledbpgp2s" },
                new SpectrumData { ExperimentNumber = 10 + step, Ppm = ppm, Intensity = y });
        }).ToArray();
    }

    [Fact]
    public void Finds_the_TTMS_maximum_with_a_clear_decay()
    {
        var scan = InternalReferenceRecognition.Recognize(new SampleConfiguration(), Frames(3));
        var ttms = Assert.Single(scan.Candidates, c => c.Definition.Id == "ttms-lab");
        // The fitted slope equals the k passed to Frames, so the fit uses the same (G/100)² axis
        // as the generated decay.
        Assert.Equal(0.20, ttms.Ppm, 3);
        Assert.True(ttms.SolventMatches);
        Assert.True(ttms.ClearDecay);
        Assert.Equal(8, ttms.Attenuation.Points);
        Assert.Equal(3, ttms.Attenuation.Slope, 2);
        Assert.True(scan.IsProton);
        Assert.Equal("CDCl3", scan.Solvent);
    }

    [Fact]
    public void Decay_below_two_percent_is_reported_as_limited()
    {
        // With k = 8 the last frame keeps exp(-5.12) ≈ 0.6 % of the zero-gradient amplitude, so
        // the tail of the ramp falls under the two-percent limit.
        var diagnostic = InternalReferenceRecognition.Fit(Frames(8), 0.20);
        Assert.True(diagnostic.Limited);
        Assert.InRange(diagnostic.Points, 4, 7);
        Assert.Equal("limited-decay", diagnostic.Status);
    }

    [Fact]
    public void Analyte_overlap_and_foreign_solvent_are_flagged()
    {
        // An enabled selection at 0.201 ppm, 0.001 from the TTMS line, is enough to flag overlap.
        var sample = new SampleConfiguration { Peaks = [new PeakSelection { Label = "A", Ppm = 0.201, Enabled = true }] };
        var overlap = InternalReferenceRecognition.Recognize(sample, Frames(3)).Candidates.Single(c => c.Definition.Id == "ttms-lab");
        Assert.True(overlap.OverlapsAnalyte);
        var foreign = InternalReferenceRecognition.Recognize(new SampleConfiguration(), Frames(3, "D2O"));
        Assert.False(foreign.Candidates.Single(c => c.Definition.Id == "ttms-lab").SolventMatches);
        // A non-matching solvent leaves the candidate in the scan but yields no primary
        // suggestion.
        Assert.Null(ReferenceSuggestions.Create(foreign).Primary);
    }

    [Fact]
    public void Noise_alone_has_no_resolved_peaks()
    {
        // 200 points of pure pseudo-noise with no lines must give no peaks at all.
        var flat = new SpectrumData { Ppm = Enumerable.Range(0, 200).Select(i => i * 0.01).ToArray(), Intensity = Enumerable.Range(0, 200).Select(i => 0.5 * Math.Sin(i * 12.9898)).ToArray() };
        Assert.Empty(InternalReferenceRecognition.FindPeaks(flat));
    }

    [Fact]
    public void A_strong_line_is_one_candidate_and_a_separate_line_keeps_its_own()
    {
        // At 0.0005 ppm a point, the noise on the flanks of the TTMS (0.20) and TMS (0.00) lines rises and
        // falls in local maxima far above S/N 8.
        var scan = InternalReferenceRecognition.Recognize(new SampleConfiguration(), Frames(3, spacing: 0.0005, lines: [0.20, 0.00]));
        Assert.Equal(0.20, Assert.Single(scan.Candidates, c => c.Definition.Id == "ttms-lab").Ppm, 3);
        Assert.Equal(0.00, Assert.Single(scan.Candidates, c => c.Definition.Id == "tms").Ppm, 3);
        // Two separate catalogue lines still allow a primary suggestion.
        Assert.NotNull(ReferenceSuggestions.Create(scan).Primary);
    }
}
