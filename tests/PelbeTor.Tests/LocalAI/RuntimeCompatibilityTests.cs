/*
 * Checks RuntimeCompatibility: the per-guidance SHA-256 bindings and the knowledge hash derived
 * from them. It also checks how an input is routed to a domain from its question, document kinds,
 * document ids and context.
 */
using PelbeTor.Core;
using ResinDrareDex.LocalAI;

namespace PelbeTor.Tests.LocalAI;

public sealed class RuntimeCompatibilityTests
{
    [Fact]
    public void BindingsFingerprintEveryGuidanceAndAreStable()
    {
        var bindings = RuntimeCompatibility.Bindings();
        // Twelve guidance names are expected, compared in ordinal order; each value is 64
        // uppercase hex digits, the length of a SHA-256 digest.
        Assert.Equal(["contract", "convection", "currentDosy", "dosyTraining", "effectiveDocuments", "evidencePacking", "inferencePolicy", "methods", "projectionTraining", "references", "scientific", "windows"], bindings.Keys.Order(StringComparer.Ordinal));
        Assert.All(bindings.Values, v => Assert.Matches("^[0-9A-F]{64}$", v));
        Assert.Equal(ConvectionGuidance.Sha256, bindings["convection"]);
        // A second call must return equal bindings, so the fingerprints are stable within a run.
        Assert.Equal(bindings, RuntimeCompatibility.Bindings());
    }

    [Fact]
    public void KnowledgeHashFollowsTheBindings()
    {
        var bindings = RuntimeCompatibility.Bindings();
        Assert.Equal(RuntimeCompatibility.KnowledgeHash(), RuntimeCompatibility.KnowledgeHash(bindings));
        // Changing any single binding must change the combined hash.
        bindings["convection"] = new string('0', 64);
        Assert.NotEqual(RuntimeCompatibility.KnowledgeHash(), RuntimeCompatibility.KnowledgeHash(bindings));
    }

    private static AssistantDocument Doc(string id, string kind) => new(id, id, id, "local", kind);

    /// <summary>
    /// Convection wins when the question mentions it or an original_convection_guidance document is
    /// present, projection wins over window, and an unrelated kind gives general.
    /// </summary>
    [Theory]
    [InlineData("Is there convection in this ramp?", "local_projection_guidance,beatrix_window_guidance", "convection")]
    [InlineData("Explain", "original_convection_guidance,local_projection_guidance", "convection")]
    [InlineData("Explain", "local_projection_guidance,beatrix_window_guidance", "projection")]
    [InlineData("Explain", "beatrix_window_guidance", "window")]
    [InlineData("Explain", "original_inversion_guidance", "general")]
    public void DomainRoutesConvectionOverProjectionOverWindow(string question, string kinds, string domain) =>
        Assert.Equal(domain, RuntimeCompatibility.Domain(new("en", question, "test", kinds.Split(',').Select((k, i) => Doc("DOC_" + i, k)).ToArray(), [])));

    [Fact]
    public void FlowIdsAndSecondaryWindowContextRoute()
    {
        // The id FLOW_x routes to convection even though its kind is plain, and a read-only
        // secondary window context routes to window with no documents at all.
        Assert.Equal("convection", RuntimeCompatibility.Domain(new("en", "Explain", "test", [Doc("FLOW_x", "fixture")], [])));
        Assert.Equal("window", RuntimeCompatibility.Domain(new("en", "Explain", "Read-only secondary window: noise", [], [])));
    }
}
