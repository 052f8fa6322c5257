/*
 * Checks how AssistantEvidencePacking fits evidence into a prompt budget, using prompt length in
 * characters as the size. Pack keeps full documents when they fit and falls back to a document
 * index when they do not. It throws when even the index is over the limit.
 */
using PelbeTor.Core;
using ResinDrareDex.LocalAI;

namespace PelbeTor.Tests.LocalAI;

public sealed class EvidencePackingTests
{
    // A character count stands in for the tokenizer: packing only compares counts with the limit.
    private static int Characters(string prompt) => prompt.Length;
    /// <summary>
    /// The 6000-character document is what pushes the full prompt past an index-sized limit.
    /// </summary>
    private static readonly AssistantInput Input = new("en", "Which band is the polymer?", "test",
        [new AssistantDocument("DOC_LONG", "Long paper", new string('x', 6000), "doi:10.0/long", "fixture"), new AssistantDocument("DOC_SHORT", "Note", "short", "local", "fixture")], []);

    [Fact]
    public void FullDocumentsWhenTheyFit()
    {
        var packed = AssistantEvidencePacking.Pack(Input, Characters, maximum: 100_000);
        Assert.Equal("full-documents", packed.Mode);
        // When everything fits, the same input object is passed on unchanged.
        Assert.Same(Input, packed.Input);
    }

    [Fact]
    public void IndexWhenFullDocumentsDoNotFit()
    {
        int indexLength = LocalAssistantContract.Prompt(AssistantEvidencePacking.Index(Input)).Length;
        // A limit exactly equal to the index prompt length still fits, so the bound is inclusive.
        var packed = AssistantEvidencePacking.Pack(Input, Characters, maximum: indexLength);
        Assert.Equal("document-index", packed.Mode);
        Assert.Equal(Input.Evidence.Select(d => d.Id), packed.Input.Evidence.Select(d => d.Id));
        Assert.DoesNotContain(packed.Input.Evidence, d => d.Text.Contains("xxxx"));
        // Both modes fingerprint the complete original evidence.
        Assert.Equal(AssistantEvidencePacking.Pack(Input, Characters, 100_000).FullEvidenceSha256, packed.FullEvidenceSha256);
    }

    [Fact]
    public void ErrorWhenNotEvenTheIndexFits()
    {
        int indexLength = LocalAssistantContract.Prompt(AssistantEvidencePacking.Index(Input)).Length;
        // One character below the index length is the first size that fails.
        Assert.Throws<InvalidDataException>(() => AssistantEvidencePacking.Pack(Input, Characters, maximum: indexLength - 1));
    }
}
