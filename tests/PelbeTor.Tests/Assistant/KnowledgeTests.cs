/*
 * Tests the assistant's bilingual knowledge base. The guidance fingerprint must be recomputed from
 * the entries it holds, and the Spanish and English document sets must share unique ids. Retrieval
 * and question routing must send queries to the right guidance. The tests also cover the
 * documentary-only impurity policy, help search and article text, and UiText pairs that translate
 * in both directions.
 */
using PelbeTor.Core;

namespace PelbeTor.Tests.Assistant;

public sealed class KnowledgeTests
{
    [Fact]
    public void FingerprintIsOfTheKnowledgeHeld()
    {
        // The stored hash must equal one recomputed from the kind and entries, so editing an entry
        // without refreshing the hash fails here.
        Assert.Equal(GuidanceSet.Sha256(ConvectionGuidance.Kind, ConvectionGuidance.Entries), ConvectionGuidance.Sha256);
        // Record `with` builds a copy that differs by one trailing space in the first English
        // text. The original entries stay as they are, and the next assertion shows that even
        // whitespace changes the fingerprint.
        var edited = ConvectionGuidance.Entries.Select((e, i) => i == 0 ? e with { TextEn = e.TextEn + " " } : e).ToArray();
        Assert.NotEqual(ConvectionGuidance.Sha256, GuidanceSet.Sha256(ConvectionGuidance.Kind, edited));
    }

    [Fact]
    public void DocumentsAreBilingualWithTheSameIds()
    {
        var es = LocalAssistantContract.Documents("es");
        var en = LocalAssistantContract.Documents("en");
        // Ids must come in the same order in both languages, not just as the same set.
        Assert.Equal(es.Select(d => d.Id), en.Select(d => d.Id));
        // Ids are unique: the distinct count must equal the document count.
        Assert.Equal(es.Length, es.Select(d => d.Id).Distinct().Count());
        // At least one text differs between the languages, so English is not a verbatim copy of
        // Spanish.
        Assert.NotEqual(es.Select(d => d.Text), en.Select(d => d.Text));
    }

    [Fact]
    public void RetrievalAndRoutingQuestions()
    {
        Assert.Contains(ConvectionGuidance.Retrieve("¿Hay convección?", "es"), d => d.Id == "convection");
        // An empty query retrieves nothing rather than everything.
        Assert.Empty(ConvectionGuidance.Retrieve("", "es"));
        Assert.True(ConvectionGuidance.IsQuestion("Is there flow?"));
        // A peak-identity question is not routed as a convection question.
        Assert.False(ConvectionGuidance.IsQuestion("Which peak is TTMS?"));
        Assert.True(InversionGuidance.IsMethodQuestion("How is alpha chosen?"));
        Assert.True(LocalAssistantContract.RequestsAssignment("Which groups are candidates here?"));
        Assert.False(LocalAssistantContract.RequestsAssignment("How does regularisation work?"));
    }

    [Fact]
    public void ImpurityDocumentsStayDocumentary()
    {
        Assert.True(ImpurityReleasePolicy.DocumentaryOnly(ImpurityGuidance.Documents("en")));
        // The contrast case: window guidance documents fail the same policy check, so the check
        // does not accept every set.
        Assert.False(ImpurityReleasePolicy.DocumentaryOnly(WindowGuidance.Documents("en")));
    }

    [Fact]
    public void HelpSearchRanksAndGetRejectsUnknownIds()
    {
        Assert.Equal("convection", ScientificHelpKnowledge.Search("convección flujo", 3)[0].Id);
        Assert.Throws<KeyNotFoundException>(() => ScientificHelpKnowledge.Get("missing"));
        var map = ScientificHelpKnowledge.Get("dosy-map");
        // The dosy-map article is rewritten by CurrentDosyGuidance, while the data article passes
        // through with its text unchanged.
        Assert.NotEqual(map.Text("en"), CurrentDosyGuidance.ArticleText(map, "en"));
        Assert.Equal(ScientificHelpKnowledge.Get("data").Text("en"), CurrentDosyGuidance.ArticleText(ScientificHelpKnowledge.Get("data"), "en"));
    }

    [Fact]
    public void UiTextTranslatesLearntPairsAndKeys()
    {
        // Only explicit-language calls here: the active language is process-wide state other tests read.
        UiText.L("Texto de prueba h3", "h3 test text");
        // Once the pair is registered, the lookup works in both directions; text with no pair
        // comes back unchanged.
        Assert.Equal("h3 test text", UiText.TranslateDisplay("Texto de prueba h3", "en"));
        Assert.Equal("Texto de prueba h3", UiText.TranslateDisplay("h3 test text", "es"));
        Assert.Equal("Unknown text", UiText.TranslateDisplay("Unknown text", "en"));
    }
}
