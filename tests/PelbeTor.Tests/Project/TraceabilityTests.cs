/*
 * Exercises the input manifest, the content fingerprint, hashed JSON writing and the audit log
 * against experiment folders with an acqus file and pdata/N/1r files under the temp directory.
 * Each test instance gets its own random root, and Dispose deletes that root recursively, so cases
 * never see each other's files.
 */
using PelbeTor.Core;

namespace PelbeTor.Tests.Project;

public sealed class TraceabilityTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "pelbetor-trace-" + Guid.NewGuid().ToString("N"));
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Writes two processing folders with different 1r contents, so a test can show that only the
    /// requested process number reaches the manifest.
    /// </summary>
    string MakeExperiment(string root, int number, string content)
    {
        var experiment = Path.Combine(root, number.ToString());
        Directory.CreateDirectory(Path.Combine(experiment, "pdata", "1"));
        Directory.CreateDirectory(Path.Combine(experiment, "pdata", "2"));
        File.WriteAllText(Path.Combine(experiment, "acqus"), content);
        File.WriteAllText(Path.Combine(experiment, "pdata", "1", "1r"), "spectrum");
        File.WriteAllText(Path.Combine(experiment, "pdata", "2", "1r"), "other processing");
        return experiment;
    }

    [Fact]
    public async Task ManifestHoldsAcquisitionAndTheChosenProcessingOnly()
    {
        MakeExperiment(_root, 10, "##TE= 298");
        var manifest = await new TraceabilityService().CreateInputManifestAsync(_root, [10], 1);
        // Paths are relative to the root and use forward slashes, with acqus listed before the
        // chosen 1r. The pdata/2 file is left out.
        Assert.Equal(["10/acqus", "10/pdata/1/1r"], manifest.Files.Select(f => f.RelativePath));
        Assert.Equal(TraceabilityService.ComputeFileSha256(Path.Combine(_root, "10", "acqus")), manifest.Files[0].Sha256);
    }

    [Fact]
    public async Task ContentFingerprintFollowsContentNotLocation()
    {
        // Two roots hold byte-identical experiments, so equal fingerprints show that the root path
        // is not hashed. Rewriting acqus under b must then change the fingerprint.
        var a = Path.Combine(_root, "a"); var b = Path.Combine(_root, "b");
        MakeExperiment(a, 10, "same"); MakeExperiment(b, 10, "same");
        var trace = new TraceabilityService();
        var fa = TraceabilityService.ContentFingerprint(await trace.CreateInputManifestAsync(a, [10], 1));
        Assert.Equal(fa, TraceabilityService.ContentFingerprint(await trace.CreateInputManifestAsync(b, [10], 1)));
        File.WriteAllText(Path.Combine(b, "10", "acqus"), "changed");
        Assert.NotEqual(fa, TraceabilityService.ContentFingerprint(await trace.CreateInputManifestAsync(b, [10], 1)));
    }

    [Fact]
    public async Task WrittenJsonHashMatchesTheFileAndAuditAppends()
    {
        Directory.CreateDirectory(_root);
        var path = Path.Combine(_root, "check.json");
        // The returned hash must equal a fresh SHA-256 of the file on disk, so it covers the bytes
        // actually written.
        var hash = await TraceabilityService.WriteJsonAndHashAsync(path, new { value = 1 });
        Assert.Equal(TraceabilityService.ComputeFileSha256(path), hash);
        var audit = Path.Combine(_root, "audit.jsonl");
        var trace = new TraceabilityService();
        await trace.AppendAuditAsync(audit, new AuditEvent { Action = "a" });
        await trace.AppendAuditAsync(audit, new AuditEvent { Action = "b" });
        // Each AppendAuditAsync call adds exactly one line and keeps the earlier ones, so two
        // events give two lines.
        Assert.Equal(2, File.ReadAllLines(audit).Length);
    }
}
