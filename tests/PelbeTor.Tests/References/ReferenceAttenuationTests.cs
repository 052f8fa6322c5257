/*
 * Tests the shared reference attenuation path. Inspect reads signed window means from each
 * spectrum, Fit turns them into a diffusion coefficient, point selection drops weak levels, manual
 * selections are sealed against edits, and raw input hashes catch changed files. Ramp gives flat
 * spectra of height 1000·exp(-b·D), so the expected D can be read straight from the b values.
 */
using PelbeTor.Core;

namespace PelbeTor.Tests.References;

public class ReferenceAttenuationTests
{
    // A flat signal over 0.10–0.30 ppm decaying as exp(-b·D) with D = 1e-9 m²/s.
    static SpectrumData[] Ramp(double[] b, double d = 1e-9) => b.Select((v, i) => new SpectrumData
    {
        ExperimentNumber = 10 + i,
        Ppm = Enumerable.Range(0, 21).Select(k => 0.10 + 0.01 * k).ToArray(),
        Intensity = Enumerable.Repeat(1000 * Math.Exp(-v * d), 21).ToArray(),
    }).ToArray();

    /// <summary>
    /// Covers 0.18 to 0.22 ppm.
    /// </summary>
    static readonly ReferenceExtractionSpec Window = new() { CenterPpm = 0.20, HalfWidthPpm = 0.02 };

    [Fact]
    public void Inspect_keeps_signed_window_means_and_point_counts()
    {
        var spectra = Ramp([0, 1e9]);
        // The second spectrum is replaced by -5 everywhere, so a negative mean must survive as -5
        // and not be made positive.
        spectra[1] = new SpectrumData { ExperimentNumber = 11, Ppm = spectra[1].Ppm, Intensity = Enumerable.Repeat(-5.0, 21).ToArray() };
        var data = SharedReferenceAttenuation.Inspect(Window, spectra, [0, 1e9], []);
        Assert.Equal(1000, data.Signals[0], 6);
        Assert.Equal(-5, data.Signals[1], 6);
        Assert.Equal([10, 11], data.Experiments);
        // The window edges 0.18 and 0.22 come from floating-point sums like 0.10 + 0.01·8, so an
        // edge point may fall just outside, giving 4 or 5 points.
        Assert.All(data.WindowPoints, n => Assert.InRange(n, 4, 5));
    }

    [Fact]
    public void Fit_recovers_the_reference_D_in_1e9_units()
    {
        double[] b = [0, 0.5e9, 1e9, 1.5e9, 2e9, 2.5e9];
        var fit = SharedReferenceAttenuation.Fit(Window, Ramp(b), b, []);
        // With D = 1e-9 the log signal falls by b·1e-9, so D is reported as 1.0 in units of 1e-9
        // m²/s.
        Assert.Equal(1.0, fit.MeasuredD, 6);
        Assert.True(fit.R2 > 0.999);
        Assert.All(fit.Used, Assert.True);
        Assert.Equal("prime-window-signed-mean.v1", fit.Spec.Protocol);
    }

    [Fact]
    public void Automatic_selection_stops_at_the_first_level_under_two_percent()
    {
        double[] b = [0, 1e9, 2e9, 3e9, 4e9, 5e9];   // exp(-4) = 1.8 %, exp(-5) = 0.7 %
        var spec = Window with { PointSelection = new ReferencePointSelectionPolicy() };
        var fit = SharedReferenceAttenuation.Fit(spec, Ramp(b), b, []);
        // The first four levels keep 100, 36.8, 13.5 and 5.0 %. The fifth is the first under 2 %,
        // and it and every later level are dropped.
        Assert.Equal([true, true, true, true, false, false], fit.Used);
        Assert.Equal(4, ReferenceFactorTransfer.SelectedRows(fit));
        Assert.True(fit.PointSelection!.Accepted);
        Assert.Equal(2, fit.PointSelection.Exclusions.Length);
    }

    [Fact]
    public void Too_few_levels_fail_with_the_selection_evidence_or_a_plain_guard_error()
    {
        double[] b = [0, 1e9, 2e9];
        var selected = Window with { PointSelection = new ReferencePointSelectionPolicy() };
        // Three levels are too few. With a policy the exception carries the rejected selection;
        // without one it is a plain InvalidOperationException.
        var ex = Assert.Throws<ReferencePointSelectionException>(() => SharedReferenceAttenuation.Fit(selected, Ramp(b), b, []));
        Assert.False(ex.Selection.Accepted);
        Assert.Throws<InvalidOperationException>(() => SharedReferenceAttenuation.Fit(Window, Ramp(b), b, []));
    }

    [Fact]
    public void Manual_decision_is_bound_to_its_evidence_and_window()
    {
        double[] b = [0, 0.5e9, 1e9, 1.5e9, 2e9];
        var data = SharedReferenceAttenuation.Inspect(Window, Ramp(b), b, []);
        // Propose suggests used flags, and Assess judges the experiments picked from them together
        // with a note.
        var seed = ReferenceManualPointSelection.Propose(data);
        var evidence = ReferenceManualPointSelection.Assess(data, data.Experiments.Where((_, i) => seed.Used[i]).ToArray(), "checked");
        Assert.True(evidence.Accepted);
        var decision = ReferenceManualSelectionDecision.Create(evidence);
        decision.Validate();
        var spec = Window with { ManualSelection = decision };
        spec.Validate();
        AnalysisRunner.Clone(spec).Validate();   // the seal survives saving and reloading
        Assert.EndsWith(".v3", spec.Protocol);
        // Editing the evidence note after the decision breaks its seal, and widening the window
        // breaks the spec's binding to the decision.
        Assert.Throws<InvalidOperationException>(() => (decision with { Evidence = evidence with { Note = "edited" } }).Validate());
        Assert.Throws<InvalidOperationException>(() => (spec with { HalfWidthPpm = 0.03 }).Validate());
        // The manually selected fit still recovers D = 1.0.
        Assert.Equal(1.0, SharedReferenceAttenuation.Fit(spec, Ramp(b), b, []).MeasuredD, 6);
    }

    /// <summary>
    /// A NaN center, a zero half width and a 1.5 ppm half width must each be rejected.
    /// </summary>
    [Theory]
    [InlineData(double.NaN, 0.02)]
    [InlineData(0.2, 0)]
    [InlineData(0.2, 1.5)]
    public void Spec_rejects_invalid_windows(double center, double halfWidth) =>
        Assert.Throws<InvalidOperationException>(() => new ReferenceExtractionSpec { CenterPpm = center, HalfWidthPpm = halfWidth }.Validate());

    [Fact]
    public void Input_hashes_detect_changed_or_missing_files_and_refuse_an_empty_record()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            foreach (var e in new[] { 10, 11 })
            {
                Directory.CreateDirectory(Path.Combine(root, e.ToString(), "pdata", "1"));
                File.WriteAllText(Path.Combine(root, e.ToString(), "acqus"), "##TITLE= " + e);
                File.WriteAllText(Path.Combine(root, e.ToString(), "pdata", "1", "procs"), "procs");
                File.WriteAllBytes(Path.Combine(root, e.ToString(), "pdata", "1", "1r"), [1, 2, 3]);
            }
            // Two experiments with acqus, procs and 1r each give six hashes.
            var hashes = SharedReferenceAttenuation.CaptureRawInputs(root, [10, 11], 1);
            Assert.Equal(6, hashes.Length);
            SharedReferenceAttenuation.VerifyInputs(hashes);
            // Rewriting one 1r file makes verification fail. An empty record is refused, and a
            // missing experiment fails while hashes are being captured.
            File.WriteAllBytes(Path.Combine(root, "11", "pdata", "1", "1r"), [9]);
            Assert.Throws<InvalidDataException>(() => SharedReferenceAttenuation.VerifyInputs(hashes));
            Assert.Throws<InvalidDataException>(() => SharedReferenceAttenuation.VerifyInputs([]));
            Assert.Throws<FileNotFoundException>(() => SharedReferenceAttenuation.CaptureRawInputs(root, [12], 1));
        }
        finally { Directory.Delete(root, true); }
    }
}
