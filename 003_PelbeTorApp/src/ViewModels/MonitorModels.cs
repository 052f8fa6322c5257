/*
 * Provides view-model helpers for the monitor screen. The first is a selectable
 * reference-assignment scope whose label follows the current UI language. The second builds text
 * that turns an entry of the structural-region corpus into a help article and a candidate detail
 * string. Article looks up the region and its source, and returns null when the corpus or the
 * region is absent. Detail calls Article, then appends companion ranges, scan window counts,
 * detector warnings and a weak-feature note. Both read Core.UiText on every call, so the text
 * reflects the language in force at that moment.
 */
using System;
using System.Linq;
using PelbeTor.App.Infrastructure;

namespace PelbeTor.App.ViewModels;

public sealed class ReferenceScopeChoice : ObservableObject
{
    /// <summary>
    /// Only indexes 0 to 2 are valid, but an unknown index is not rejected here; it throws only
    /// when Label is read.
    /// </summary>
    public ReferenceScopeChoice(int index) => Index = index;

    public int Index { get; }

    public string Label => Index switch
    {
        0 => Core.ReferenceText.Pick("Solo esta rampa", "This ramp only"),
        1 => Core.ReferenceText.Pick("Todas las rampas de esta resina", "All ramps of this resin"),
        2 => Core.ReferenceText.Pick("Todas las rampas del lote", "All ramps in the batch"),
        _ => throw new InvalidOperationException("Unknown reference-assignment scope.")
    };

    /// <summary>
    /// Label is recomputed on every read, so raising the change notification is enough for bindings
    /// to show the text in the new language.
    /// </summary>
    public void RefreshDisplayLanguage() => OnPropertyChanged(nameof(Label));
    /// <summary>
    /// Lists that display items through ToString show the localized label, and they throw for an
    /// unknown index.
    /// </summary>
    public override string ToString() => Label;
}

internal static class RegionAdvicePresentation
{
    /// <summary>
    /// Any language other than "es" falls back to English.
    /// </summary>
    private static string L(string es, string en) => Core.UiText.Language == "es" ? es : en;
    /// <summary>
    /// Keeps at most four decimals and drops trailing zeros in the UI culture, e.g. 7.2600 becomes
    /// "7.26".
    /// </summary>
    private static string N(double value) => value.ToString("0.####", Core.UiText.Culture);

    public static HelpArticleView? Article(string regionId)
    {
        var region = Core.StructuralRegions.Corpus?.Regions.FirstOrDefault(r => r.Id == regionId);
        if (region is null) return null;
        // Corpus is known to be non-null because a region was found in it; Single throws if the
        // source id is missing or repeated.
        var source = Core.StructuralRegions.Corpus!.Sources.Single(s => s.Id == region.SourceId);
        var license = $"{source.Id} · {source.Title} ({source.Year})\n{source.Doi}\n{source.Locator}\n{source.Conditions}\n{source.Url}";
        // The header line gives id, nucleus, solvent and ppm range, followed by evidence and the
        // check text in the active language.
        var body = $"{region.Id} · {region.Nucleus} · {region.Solvent} · δ {N(region.MinPpm)}–{N(region.MaxPpm)} ppm\n" +
                   $"{(Core.UiText.Language == "es" ? region.EvidenceEs : region.EvidenceEn)}\n\n" +
                   L("Qué comprobar: ", "What to check: ") +
                   (Core.UiText.Language == "es" ? region.CheckEs : region.CheckEn);
        return new HelpArticleView(
            "REGION_" + region.Id, region.Title(Core.UiText.Language), body,
            license,
            L("Catálogo de regiones moleculares · hipótesis bibliográfica", "Molecular-region catalogue · literature hypothesis"),
            L("Una coincidencia en ppm no confirma identidad, conectividad ni estado libre/ligado.", "A ppm match does not confirm identity, connectivity or free/bound state."),
            [new HelpSourceView(source.Id, source.Title, $"{source.Year} · {source.Doi}\n{source.Locator}\n{source.Conditions}\n{source.Access}\n{source.Rights}", source.Url)]);
    }

    public static string Detail(Core.AssistantCandidate candidate, Core.RegionScan? scan)
    {
        // The candidate id doubles as a region id; with no matching region, only title, maxima,
        // match counts and warnings are shown.
        var article = Article(candidate.Id);
        var match = scan?.Matches.FirstOrDefault(m => m.Region.Id == candidate.Id);
        var text = $"{candidate.Title}\n{L("Máximos observados: δ ", "Observed maxima: δ ")}{string.Join(" / ", candidate.ObservedPpm.Select(N))} ppm\n";
        if (article is not null)
        {
            text += $"{article.Text}\n{article.ReviewNote}";
            // Single throws if two regions share this id, whereas Article picked the first one.
            var region = Core.StructuralRegions.Corpus!.Regions.Single(r => r.Id == candidate.Id);
            // The list includes the region itself, leaving out non-runtime and source-conflict
            // entries; a 3.5 to 3.5 range prints "3.5 ppm", 3.4 to 3.6 prints "3.4–3.6 ppm", and
            // Distinct drops repeated strings.
            var companions = Core.StructuralRegions.Corpus!.Regions
                .Where(r => r.Group == region.Group && r.Nucleus == region.Nucleus && r.Solvent == region.Solvent &&
                            r.RuntimeCandidate && !r.SourceConflict)
                .Select(r => N(r.MinPpm) + (r.MinPpm == r.MaxPpm ? "" : "–" + N(r.MaxPpm)) + " ppm")
                .Distinct();
            text += "\n" + L("Comprobar señales compañeras: ", "Check companion signals: ") + string.Join("; ", companions);
            text += "\n" + article.Source;
        }
        // The counts print as companion over total, e.g. "2/5".
        if (match is not null)
            text += "\n" + L("Ventanas del grupo con señal: ", "Group windows with signal: ") +
                    $"{match.CompanionWindows}/{match.TotalWindows}" +
                    L(". Coincidencia exploratoria, no conectividad ni probabilidad de identidad.",
                      ". Exploratory co-occurrence, not connectivity or identity probability.");
        if (candidate.Warnings.Length > 0)
            text += "\n" + L("Avisos del detector: ", "Detector warnings: ") + string.Join("; ", candidate.Warnings);
        // The state is matched by exact, case-sensitive string.
        if (candidate.State == "weak_feature")
            text += "\n" + L("Señal débil: revisar antes de asignar.", "Weak feature: review before assigning.");
        return text;
    }
}
