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
}
