/*
 * Covers two provenance stores. One is the two-way synchronisation of calibration profiles between
 * local preferences and a shared probe library file. The other is the verification of a molecular
 * origin against a saved control-diffusion revision file. Both tests work in a fresh temp
 * subdirectory and delete it in finally, even on failure.
 */
using PelbeTor.Core;
using PelbeTor.Core.History;
using static PelbeTor.Tests.Flow.FlowTestData;

namespace PelbeTor.Tests.References;

public class ProbeLibraryAndOriginTests
{
    /// <summary>
    /// The name defaults to the id, the day argument orders updates, and only reviewed profiles
    /// carry probe library conditions.
    /// </summary>
    static CalibrationProfile Profile(string id, int day, bool reviewed, string name = "") => new()
    {
        Id = id, Name = name.Length > 0 ? name : id, UpdatedUtc = new DateTimeOffset(2026, 1, day, 0, 0, 0, TimeSpan.Zero), Reviewed = reviewed,
        ProbeLibrary = reviewed ? new ProbeLibraryConditions { Reviewer = "r" } : null
    };

    [Fact]
    public async Task Synchronisation_merges_both_ways_by_id_and_newest_update_and_pushes_only_reviewed_entries()
    {
        var root = Directory.CreateTempSubdirectory("probelib").FullName;
        try
        {
            var local = new ApplicationPreferencesStore(Path.Combine(root, "preferences.json"));
            var sharedPath = Path.Combine(root, "shared", "probe_library.json");
            // Locally: mine, an unreviewed draft, both with an older update (day 1), and edited
            // with a newer one (day 5).
            local.Save(new ApplicationPreferences { CalibrationProfiles = [Profile("mine", 1, true), Profile("draft", 1, false), Profile("both", 1, true, "old"), Profile("edited", 5, true, "new")] });
            var runtime = new ProbeLibraryRuntime(local, sharedPath);
            Directory.CreateDirectory(Path.GetDirectoryName(sharedPath)!);
            // Shared: theirs, a newer both (day 3), and an older edited (day 2).
            File.WriteAllText(sharedPath, System.Text.Json.JsonSerializer.Serialize(
                new[] { Profile("theirs", 2, true), Profile("both", 3, true, "newer"), Profile("edited", 2, true, "older") }, JsonDefaults.Options));

            await runtime.AutoSynchronizeAsync();

            var mine = local.Load().CalibrationProfiles.ToDictionary(p => p.Id, p => p.Name);
            // Locally, both takes the newer shared name, edited keeps its own newer name, theirs
            // is added, and the unreviewed draft stays.
            Assert.Equal(new Dictionary<string, string> { ["mine"] = "mine", ["draft"] = "draft", ["both"] = "newer", ["edited"] = "new", ["theirs"] = "theirs" }, mine);
            var shared = System.Text.Json.JsonSerializer.Deserialize<CalibrationProfile[]>(File.ReadAllText(sharedPath), JsonDefaults.Options)!
                .ToDictionary(p => p.Id, p => p.Name);
            // Shared gains mine and the newer edited, but not draft, because only reviewed
            // profiles are pushed.
            Assert.Equal(new Dictionary<string, string> { ["theirs"] = "theirs", ["both"] = "newer", ["edited"] = "new", ["mine"] = "mine" }, shared);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task Molecular_origin_verifies_against_its_saved_control_and_refuses_a_changed_one()
    {
        var root = Directory.CreateTempSubdirectory("origin").FullName;
        try
        {
            // The same peak P at 1.2 ppm is diagnosed as convection-supported in the source and
            // free of detectable convection in the control.
            var source = Audit("/src", Diagnosis("P", 1.2, "convection_supported"));
            var control = Audit("/ctl", Diagnosis("P", 1.2, "no_detectable_convection"));
            var result = ControlDiffusionService.Calculate(source, control, 1.2, 1.2, true, "same preparation, same region checked", default);
            var link = await ControlDiffusionService.SaveAsync(result, source, control, root, default);
            var json = Path.Combine(link.Folder, ControlDiffusionService.RevisionFile);
            var origin = new CalibrationMolecularOrigin
            {
                ControlFolder = link.Folder, SourceRoot = "/src", CandidateKeys = [result.SourceKey, result.ControlKey],
                SourceFingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(json)))
            };
            MolecularOriginVerification.Verify(origin);

            // Dropping a candidate key, pointing at another source root, or appending one space to
            // the file each make Verify throw.
            origin.CandidateKeys = [result.SourceKey];
            Assert.Throws<InvalidDataException>(() => MolecularOriginVerification.Verify(origin));
            origin.CandidateKeys = [result.SourceKey, result.ControlKey];
            origin.SourceRoot = "/elsewhere";
            Assert.Throws<InvalidDataException>(() => MolecularOriginVerification.Verify(origin));
            origin.SourceRoot = "/src";
            File.AppendAllText(json, " ");
            Assert.Throws<InvalidDataException>(() => MolecularOriginVerification.Verify(origin));
        }
        finally { Directory.Delete(root, true); }
    }
}
