using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>A literature chemical-shift window of one molecular group, in one nucleus and solvent.</summary>
public sealed record StructuralRegion(
    string Id, string Group, string Nucleus, string Solvent, double MinPpm, double MaxPpm, double SearchPaddingPpm,
    string TitleEs, string TitleEn, string EvidenceEs, string EvidenceEn, string CheckEs, string CheckEn,
    string SourceId, bool RuntimeCandidate, bool SourceConflict)
{
    public string Title(string language) => language == "en" ? TitleEn : TitleEs;
}

public sealed record StructuralRegionSource(string Id, string Title, int Year, string Doi, string Locator, string Conditions, string Url, string Access, string Rights);

/// <summary>The region catalogue as loaded; Sha256 is of the catalogue file's exact bytes.</summary>
public sealed record StructuralRegionCorpus(IReadOnlyList<StructuralRegion> Regions, IReadOnlyList<StructuralRegionSource> Sources, string Sha256);

public static partial class StructuralRegions
{
    /// <summary>The catalogue ships beside the program; without it there are no region candidates (Corpus is null).</summary>
    public static string CataloguePath => Path.Combine(AppContext.BaseDirectory, "Knowledge", "structural-regions.json");

    private static readonly Lazy<StructuralRegionCorpus?> Loaded = new(() => File.Exists(CataloguePath) ? Load(CataloguePath) : null);
    public static StructuralRegionCorpus? Corpus => Loaded.Value;

    private sealed record CatalogueFile(StructuralRegion[] Regions, StructuralRegionSource[] Sources);

    /// <summary>Reads a catalogue; every region must name a source the catalogue lists, since the help cards resolve it.</summary>
    public static StructuralRegionCorpus Load(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        var file = JsonSerializer.Deserialize<CatalogueFile>(bytes, LocalAssistantContract.JsonOptions) ?? throw new InvalidDataException("Empty structural-region catalogue.");
        if (file.Regions is null || file.Sources is null) throw new InvalidDataException("The structural-region catalogue needs regions and sources.");
        var sources = file.Sources.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        if (file.Regions.FirstOrDefault(r => !sources.Contains(r.SourceId) || r.MinPpm > r.MaxPpm) is { } bad)
            throw new InvalidDataException("Invalid structural region: " + bad.Id);
        return new(file.Regions, file.Sources, Convert.ToHexString(SHA256.HashData(bytes)));
    }
}
