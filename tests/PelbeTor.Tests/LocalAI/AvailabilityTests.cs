/*
 * Checks how AssistantRuntime reports whether a local model package is installed and ready. Each
 * test writes a package folder under a per-instance temporary root, with or without a model.json
 * manifest. It may also add a compatibility receipt next to the package, then reads availability
 * through a short-lived runtime. Dispose removes the whole root after each test.
 */
using System.Text.Json;
using PelbeTor.Core;
using ResinDrareDex.LocalAI;

namespace PelbeTor.Tests.LocalAI;

public sealed class AvailabilityTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own root.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "h3-availability-" + Guid.NewGuid().ToString("N"));
    private static readonly AssistantInput Input = new("en", "How is D fitted?", "test", [], []);

    private string Package(string name, LocalModelManifest? manifest)
    {
        string directory = Path.Combine(_root, name);
        Directory.CreateDirectory(directory);
        // With no manifest the folder stays empty, which is the uninstalled case.
        if (manifest is not null) File.WriteAllText(Path.Combine(directory, "model.json"), JsonSerializer.Serialize(manifest, LocalAssistantContract.JsonOptions));
        return directory;
    }

    private static LocalModelManifest Manifest(string id, string scientificSha) =>
        new(id, "model.gguf", "00", "Qwen/Qwen3-0.6B", "main", true, "00", scientificSha, false);

    private static async Task<LocalAssistantAvailability> Inspect(string directory)
    {
        // await using disposes the runtime once the inspection has finished.
        await using var runtime = new AssistantRuntime(directory);
        return await runtime.InspectAvailabilityAsync(Input);
    }

    [Fact]
    public async Task MissingManifestIsNotInstalled()
    {
        var availability = await Inspect(Package("plain", null));
        Assert.False(availability.Installed);
        Assert.False(availability.Ready);
        // With no manifest, the folder name is reported as the model id.
        Assert.Equal("plain", availability.ModelId);
    }

    [Fact]
    public async Task KnowledgeFingerprintMismatchIsInstalledButNotReady()
    {
        // The manifest's scientific hash does not match the knowledge hash, so the package counts
        // as installed but not ready.
        var availability = await Inspect(Package("plain", Manifest(NativeAssistant.GeneralModelId, new string('0', 64))));
        Assert.True(availability.Installed);
        Assert.False(availability.Ready);
        Assert.Equal("Incompatible model or knowledge version; use a matched, versioned model package.", availability.Reason);
    }

    [Fact]
    public async Task CurrentModelWithoutApprovedReceiptStaysDocumentary()
    {
        string directory = Package("plain", Manifest(NativeAssistant.CurrentModelId, ScientificHelpKnowledge.Sha256));
        // A receipt that is not the pinned one: Require must refuse it.
        string receipts = Path.Combine(_root, "runtime-compatibility");
        // The receipts folder sits beside the package folder under the same root.
        Directory.CreateDirectory(receipts);
        File.WriteAllText(Path.Combine(receipts, "compatibility.json"), "{\"schema\":\"beatrix.runtime-compatibility.v1\"}");
        var availability = await Inspect(directory);
        Assert.True(availability.Installed);
        Assert.False(availability.Ready);
        Assert.False(availability.CurrentGuidanceAdapted);
        Assert.Equal("Beatrix runtime compatibility receipt is missing, changed or unapproved.", availability.Reason);
    }

    public void Dispose() { if (Directory.Exists(_root)) Directory.Delete(_root, true); }
}
