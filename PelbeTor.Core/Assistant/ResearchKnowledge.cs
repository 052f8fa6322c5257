using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

public sealed record ResearchCardText(string Answer, string Conditions, string Limitations, string NextStep);

/// <summary>A literature card: a short answer with its conditions and limits, citing sources by Id.</summary>
public sealed record ResearchCard(string Id, string ClaimType, string TitleEs, string TitleEn, ResearchCardText Es, ResearchCardText En, string[] SourceIds, string[] Keywords)
{
    public string Title(string language) => language == "en" ? TitleEn : TitleEs;
    public ResearchCardText Text(string language) => language == "en" ? En : Es;
}

public sealed record ResearchSource(string Id, string Kind, string Title, int? Year, string? Doi, string Url, string Access, string Locator, string EvidenceNote, string Rights, string? LocalPath = null);

/// <summary>The research base as loaded; when it cannot be read, Available is false and Error says why.</summary>
public sealed record ResearchCorpus(bool Available, string? Error, IReadOnlyList<ResearchCard> Cards, IReadOnlyList<ResearchSource> Sources, string Sha256);

public static class ResearchKnowledge
{
    public static string CorpusPath => Path.Combine(AppContext.BaseDirectory, "Knowledge", "research-knowledge.json");
    private static readonly Lazy<ResearchCorpus> Loaded = new(() => Load(CorpusPath));
    public static ResearchCorpus Corpus => Loaded.Value;

    private sealed record CorpusFile(ResearchCard[] Cards, ResearchSource[] Sources);

    /// <summary>Reads the research base; a missing or inconsistent file gives an unavailable corpus instead of failing the help.</summary>
    public static ResearchCorpus Load(string path)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            var file = JsonSerializer.Deserialize<CorpusFile>(bytes, LocalAssistantContract.JsonOptions) ?? throw new InvalidDataException("Empty research base.");
            if (file.Cards is null || file.Sources is null) throw new InvalidDataException("The research base needs cards and sources.");
            var sources = file.Sources.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
            if (file.Cards.FirstOrDefault(c => c.SourceIds.Any(id => !sources.Contains(id))) is { } bad) throw new InvalidDataException("Card cites an unknown source: " + bad.Id);
            return new(true, null, file.Cards, file.Sources, Convert.ToHexString(SHA256.HashData(bytes)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            return new(false, error.Message, [], [], "");
        }
    }

    public static ResearchCard? Get(string id) => Corpus.Cards.FirstOrDefault(c => c.Id == id);

    public static ResearchCard[] Search(string query, int maximum)
    {
        var words = query.Split([' ', ',', ';', '.', '?', '¿', '!', '¡', '\t', '\n'], StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 2).ToArray();
        if (words.Length == 0) return [];
        return Corpus.Cards
            .Select(c => (Card: c, Score: words.Count(w => (c.TitleEs + " " + c.TitleEn + " " + c.Es.Answer + " " + c.En.Answer + " " + string.Join(" ", c.Keywords)).Contains(w, StringComparison.OrdinalIgnoreCase))))
            .Where(x => x.Score > 0).OrderByDescending(x => x.Score).Take(maximum).Select(x => x.Card).ToArray();
    }

    /// <summary>Only URLs the research base itself cites may be opened from the help.</summary>
    public static bool IsKnownSourceUrl(string url) => Corpus.Sources.Any(s => string.Equals(s.Url, url, StringComparison.Ordinal));

    public static string SourceCitation(ResearchCard card, bool withLinks) =>
        string.Join("; ", card.SourceIds.Select(id => Corpus.Sources.Single(s => s.Id == id))
            .Select(s => s.Title + (s.Year is { } year ? $" ({year})" : "") + (s.Doi is { Length: > 0 } doi ? " · doi:" + doi : "") + (withLinks && s.Url.Length > 0 ? " · " + s.Url : "")));
}

public sealed record ResearchFamily(string Code, string DisplayEs, string DisplayEn)
{
    public string Display(string language) => language == "en" ? DisplayEn : DisplayEs;
}

public sealed record ResearchRecommendation(string RuleId, string ArticleId, string Reason, HelpSeverity Severity);

public static class ResearchKnowledgeRules
{
    /// <summary>Resin families the user can declare so family-specific cards apply; "unknown" applies none.</summary>
    public static IReadOnlyList<ResearchFamily> Families { get; } =
    [
        new("unknown", "Familia no indicada", "Family not stated"),
        new("styrenic", "Estirénica (PS y copolímeros)", "Styrenic (PS and copolymers)"),
        new("acrylic", "Acrílica", "Acrylic"),
        new("polyether", "Poliéter (PEG/PPG)", "Polyether (PEG/PPG)"),
        new("polyester", "Poliéster", "Polyester"),
        new("epoxy", "Epoxi", "Epoxy"),
        new("polyurethane", "Poliuretano", "Polyurethane"),
    ];

    /// <summary>
    /// Research cards that bear on the help findings (a card's keywords name the finding's help
    /// article), then the cards of the stated resin family. Only cards of the loaded base are
    /// returned, since the help window opens each by id; each card appears once.
    /// </summary>
    public static IReadOnlyList<ResearchRecommendation> Evaluate(ScientificHelpContext context, IReadOnlyList<HelpFinding> findings, string language, string familyCode)
    {
        var cards = ResearchKnowledge.Corpus.Cards;
        var recommendations = new List<ResearchRecommendation>();
        foreach (var finding in findings)
            foreach (var card in cards.Where(c => c.Keywords.Contains(finding.ArticleId, StringComparer.Ordinal)))
                if (recommendations.All(r => r.ArticleId != card.Id))
                    recommendations.Add(new("research." + finding.Id, card.Id, finding.Title, finding.Severity));
        if (familyCode != "unknown" && Families.FirstOrDefault(f => f.Code == familyCode) is { } family)
            foreach (var card in cards.Where(c => c.Keywords.Contains(family.Code, StringComparer.Ordinal)))
                if (recommendations.All(r => r.ArticleId != card.Id))
                    recommendations.Add(new("research.family." + family.Code, card.Id, family.Display(language), HelpSeverity.Guidance));
        return recommendations;
    }

    /// <summary>The first research card that bears on the first (most severe) finding, or null.</summary>
    public static ResearchCard? ContextualCard(ScientificHelpContext context, IReadOnlyList<HelpFinding> findings, string language) =>
        findings.Count == 0 ? null : ResearchKnowledge.Corpus.Cards.FirstOrDefault(c => c.Keywords.Contains(findings[0].ArticleId, StringComparer.Ordinal));
}
