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
    public void Read_and_Analyze_support_convection_and_recover_v_of_a_uniform_flow()
    {
        var input = Make(TempDir(), 1.0, 5e-5, [0.05, 0.2], encoding: true);
        var audit = ConvectionDataService.Analyze(ConvectionDataService.Read(input, null, default), true, null, default);
        var d = Assert.Single(audit.Diagnoses);
        Assert.Equal("convection_supported", d.Detection!.State);
        Assert.Equal("uniform_flow", d.PreferredModel);
        Assert.Equal(1.0, d.Models.Single(m => m.Model == "uniform_flow").D, 0.01);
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
        var moved = r3 with { Real = r3.Real.Select((v, k) => v * Math.Exp(-0.6 * (r3.BScaled[k] - r3.BScaled[0]))).ToArray(), Imaginary = r3.Imaginary!.Select((v, k) => v * Math.Exp(-0.6 * (r3.BScaled[k] - r3.BScaled[0]))).ToArray() };
        var changed = audit with { Diagnoses = [d with { Input = d.Input with { Ramps = [d.Input.Ramps[0], d.Input.Ramps[1], moved] } }] };
        var refused = TempDir();
        await Assert.ThrowsAsync<InvalidOperationException>(() => ConvectionInversionService.ExportAsync(changed, request, refused, "en", default));
        Assert.Empty(Directory.EnumerateFileSystemEntries(refused));
    }
}
