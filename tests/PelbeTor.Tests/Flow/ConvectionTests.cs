/*
 * Tests convection detection, flow inversion, grid analysis and the pilot export on synthetic
 * echoes made by FlowFidFixture.Make. Read turns an input into a study, and Analyze diagnoses each
 * peak; the diagnoses show whether convection is supported and which model is preferred.
 * ExportAsync writes a verified revision from an analysed audit, and it is refused when a held-out
 * ramp moves D. FlowAcquisitionGrid.Analyze fits D and velocity directly from a b-by-moment grid.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using PelbeTor.Core;
using static PelbeTor.Tests.Flow.FlowFidFixture;

namespace PelbeTor.Tests.Flow;

public class ConvectionTests
{
    [Fact]
    public void Read_and_Analyze_find_no_convection_and_the_made_D_without_flow()
    {
        // Made with D = 1.0 and zero velocity, so the diffusion_only model should recover D and no
        // convection be found.
        var input = Make(TempDir(), 1.0, 0, [0.05, 0.2]);
        var study = ConvectionDataService.Read(input, null, default);
        var audit = ConvectionDataService.Analyze(study, true, null, default);
        var d = Assert.Single(audit.Diagnoses);
        Assert.Equal("no_detectable_convection", d.Detection!.State);
        Assert.Equal("estimable", d.DState);
        Assert.Equal(1.0, d.Models.Single(m => m.Model == "diffusion_only").D, 0.01);
        Assert.Equal("common_distribution", d.Detection.NullModel);
    }

    [Fact]
    public void Read_refuses_a_ramp_without_its_own_selection_near_the_signal()
    {
        var input = Make(TempDir(), 1.0, 0, [0.05, 0.2]);
        // Moves the second sample's peak three half-widths off the signal, which Read refuses.
        input.Samples[1].Peaks[0].Ppm = Ppm + 3 * input.HalfWidthPpm;
        Assert.Throws<InvalidDataException>(() => ConvectionDataService.Read(input, null, default));
    }

    [Fact]
    public void Read_and_Analyze_support_convection_and_recover_v_of_a_uniform_flow()
    {
        // A velocity of 5e-5 with encoding on; the evidence text reports it as 0.05 mm/s.
        var input = Make(TempDir(), 1.0, 5e-5, [0.05, 0.2], encoding: true);
        var audit = ConvectionDataService.Analyze(ConvectionDataService.Read(input, null, default), true, null, default);
        var d = Assert.Single(audit.Diagnoses);
        Assert.Equal("convection_supported", d.Detection!.State);
        Assert.Equal("uniform_flow", d.PreferredModel);
        Assert.Equal(1.0, d.Models.Single(m => m.Model == "uniform_flow").D, 0.01);
        // The pattern accepts the Spanish or English label and captures the number printed before
        // mm/s.
        var v = Regex.Match(string.Join("\n", d.Detection.Evidence), @"(?:Uniform flow|Flujo uniforme): .*v = ([-0-9.E]+) mm/s");
        Assert.Equal(0.05, double.Parse(v.Groups[1].Value, CultureInfo.InvariantCulture), 0.002);
    }

    [Fact]
    public async Task ExportAsync_writes_a_verified_revision_and_refuses_when_a_held_out_ramp_moves_D()
    {
        var input = Make(TempDir(), 1.0, 5e-5, [0.05, 0.1, 0.2], encoding: true);
        var audit = ConvectionDataService.Analyze(ConvectionDataService.Read(input, null, default), true, null, default);
        // 49 log bins over 0.1–10 hold the made D = 1 exactly; at this signal-to-noise a D between
        // bins would leave a discretisation error above the noise.
        var request = new FlowInversionRequest("P1", "uniform_flow", 0.1, 10, 49, "reviewed moments from the sequence file");
        var output = TempDir();
        var export = await ConvectionInversionService.ExportAsync(audit, request, output, "en", default);
        ConvectionInversionService.VerifyRevision(export.Directory);
        Assert.True(File.Exists(export.ReportPath));
        var result = ResultLoader.Load(export.Directory);
        Assert.Contains("ConvectionState", result.Calibration.Columns);
        Assert.Equal(1.0, NativeAnalysisService.Read(result.Summary.Rows[0], "AverageObservedDiffusion_1e9m2s"), 0.05);

        // Ramp R3 replaced by echoes of D = 1.6: leaving it out moves D, so nothing is written.
        var d = audit.Diagnoses[0];
        var r3 = d.Input.Ramps[2];
        // Scaling each echo by exp(−0.6·(b − b₀)) raises the decay rate of ramp R3 from 1 to 1.6
        // in its scaled b units.
        var moved = r3 with { Real = r3.Real.Select((v, k) => v * Math.Exp(-0.6 * (r3.BScaled[k] - r3.BScaled[0]))).ToArray(), Imaginary = r3.Imaginary!.Select((v, k) => v * Math.Exp(-0.6 * (r3.BScaled[k] - r3.BScaled[0]))).ToArray() };
        var changed = audit with { Diagnoses = [d with { Input = d.Input with { Ramps = [d.Input.Ramps[0], d.Input.Ramps[1], moved] } }] };
        var refused = TempDir();
        await Assert.ThrowsAsync<InvalidOperationException>(() => ConvectionInversionService.ExportAsync(changed, request, refused, "en", default));
        // The refused export leaves its target folder empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(refused));
    }

    [Fact]
    public void Grid_analysis_recovers_D_and_v()
    {
        double[] b = [0.2, 0.6, 1.0, 1.5, 2.0], a = [-2e4, -1e4, 0, 1e4, 2e4];
        var random = new Random(5);
        // Each echo decays as exp(−0.8b) with phase a·4e-5, plus uniform noise of up to ±5e-4.
        double Echo(int i, int j, bool imaginary) => Math.Exp(-b[i] * 0.8) * (imaginary ? Math.Sin(a[j] * 4e-5) : Math.Cos(a[j] * 4e-5)) + 1e-3 * (random.NextDouble() - 0.5);
        var input = new FlowGridInput("P1", "made", b, a, b.Select((_, i) => a.Select((_, j) => Echo(i, j, false)).ToArray()).ToArray(),
            b.Select((_, i) => a.Select((_, j) => Echo(i, j, true)).ToArray()).ToArray(), 1e-3, true);
        var review = FlowAcquisitionGrid.Analyze(input, default);
        Assert.Equal(0.8, review.D, 0.01);
        Assert.Equal(4e-5, review.Velocity, 1e-6);
        Assert.Empty(review.Limits);
        // A first moment that is the same in every column is refused.
        Assert.Throws<InvalidDataException>(() => FlowAcquisitionGrid.Analyze(input with { FirstMoment = [1, 1, 1, 1, 1] }, default));
    }

    [Fact]
    public async Task Pilot_template_reads_back_as_an_unreviewed_grid_of_both_moment_signs()
    {
        var folder = await FlowPilot.Export(TempDir(), default);
        // The template is deserialised with the grid's own import options.
        var grid = System.Text.Json.JsonSerializer.Deserialize<FlowGridInput>(File.ReadAllText(Path.Combine(folder, "pilot_grid_TEMPLATE.json")), FlowAcquisitionGrid.ImportOptions)!;
        Assert.False(grid.Reviewed);
        Assert.Contains(grid.FirstMoment, v => v < 0);
        Assert.Contains(grid.FirstMoment, v => v > 0);
        Assert.Equal(grid.B.Length, grid.Real.Length);
        Assert.Contains("not a pulse program", File.ReadAllText(Path.Combine(folder, "README.txt")));
    }
}
