/*
 * Tests how ControlDiffusionService decides whether a control measurement may lend its D to a
 * convecting source. Audit, Diagnosis and Model from FlowTestData build the audits, so no spectra
 * are read. The tests cover the accepted case, each refusal condition, save and load with
 * byte-level tamper detection, and the hash checks used on data files and completed revisions.
 */
using System.Text.Json;
using PelbeTor.Core;
using static PelbeTor.Tests.Flow.FlowTestData;

namespace PelbeTor.Tests.Flow;

public class ControlDiffusionTests
{
    /// <summary>
    /// A note long enough to be accepted; the last theory row shows a short, padded note being
    /// refused.
    /// </summary>
    const string Note = "same preparation, same region checked";

    [Fact]
    public void Calculate_takes_the_diffusion_only_D_of_a_stable_no_convection_control()
    {
        var source = Audit("/src", Diagnosis("P", 1.2, "convection_supported"));
        var control = Audit("/ctl", Diagnosis("P", 1.21, "no_detectable_convection", models: [Model("diffusion_only", d: 0.42, spread: 0.03)]));
        var r = ControlDiffusionService.Calculate(source, control, 1.2, 1.21, true, Note, default);
        // The D comes from the control's diffusion_only model, 0.42, not from either peak
        // position.
        Assert.Equal(0.42, r.D);
        Assert.Equal(source.Study.ConfigurationKey, r.SourceKey);
        Assert.Equal("/ctl", r.ControlRoot);
    }

    [Theory]
    [InlineData("convection_supported", 0.03, 3, true, Note)]
    [InlineData("no_detectable_convection", 0.2, 3, true, Note)]
    [InlineData("no_detectable_convection", 0.03, 2, true, Note)]
    [InlineData("no_detectable_convection", 0.03, 3, false, Note)]
    [InlineData("no_detectable_convection", 0.03, 3, true, "  too short   ")]
    public void Calculate_refuses_an_unusable_control(string controlState, double spread, int ramps, bool confirmed, string note)
    {
        var source = Audit("/src", Diagnosis("P", 1.2, "convection_supported"));
        var control = Audit("/ctl", Diagnosis("P", 1.2, controlState, models: [Model("diffusion_only", spread: spread)], rampCount: ramps));
        Assert.Throws<InvalidOperationException>(() => ControlDiffusionService.Calculate(source, control, 1.2, 1.2, confirmed, note, default));
    }

    [Fact]
    public async Task Saved_control_loads_back_and_refuses_tampering()
    {
        var root = Directory.CreateTempSubdirectory("hflow").FullName;
        try
        {
            var source = Audit("/src", Diagnosis("P", 1.2, "convection_supported"));
            var control = Audit("/ctl", Diagnosis("P", 1.2, "no_detectable_convection"));
            var result = ControlDiffusionService.Calculate(source, control, 1.2, 1.2, true, Note, default);
            var link = await ControlDiffusionService.SaveAsync(result, source, control, root, default);
            Assert.Equal(result.D, ControlDiffusionService.Load(link.Folder).Result.D);
            Assert.True(File.Exists(Path.Combine(link.Folder, "control_D.html")));
            // Appending one space changes the file's bytes, and Load then refuses it.
            File.AppendAllText(Path.Combine(link.Folder, "control_diffusion.json"), " ");
            Assert.Throws<InvalidDataException>(() => ControlDiffusionService.Load(link.Folder));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void VerifyFiles_and_VerifyRevision_detect_changed_files()
    {
        var root = Directory.CreateTempSubdirectory("hflow").FullName;
        try
        {
            var data = Path.Combine(root, "fid");
            File.WriteAllText(data, "abc");
            var recorded = ConvectionDataService.Source(data);
            ConvectionDataService.VerifyFiles([recorded]);
            // COMPLETED.json maps each relative file name to its recorded SHA-256, which
            // VerifyRevision checks against the folder.
            File.WriteAllText(Path.Combine(root, "COMPLETED.json"), JsonSerializer.Serialize(new { files = new Dictionary<string, string> { ["fid"] = recorded.Sha256 } }));
            ConvectionInversionService.VerifyRevision(root);
            // A one-character change alters the hash, so both checks throw.
            File.WriteAllText(data, "abd");
            Assert.Throws<InvalidDataException>(() => ConvectionDataService.VerifyFiles([recorded]));
            Assert.Throws<InvalidDataException>(() => ConvectionInversionService.VerifyRevision(root));
        }
        finally { Directory.Delete(root, true); }
    }
}
