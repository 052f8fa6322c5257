/*
 * Holds a fixed bilingual set of help articles, finds one by Id and ranks them against a free-text
 * query by counting matched words. Each article has a Spanish and an English title and text; the
 * language value "en" selects English and any other value selects Spanish. A second class
 * overrides the text of some articles by Id and supplies a reference list. Its ArticleText falls
 * back to the article's own text when there is no override. Each class has a Sha256 property, set
 * once when the class is initialised, that passes GuidanceSet.Sha256 a label and the class's
 * content.
 */
namespace PelbeTor.Core;

/// <summary>A bilingual help article the live help lists and the help findings point to by Id.</summary>
public sealed record HelpArticle(string Id, string TitleEs, string TitleEn, string TextEs, string TextEn, string Source, string[] Keywords)
{
    /// <summary>
    /// Only the exact, case-sensitive string "en" picks English, so "EN", "en-GB" or an empty
    /// string all give the Spanish title.
    /// </summary>
    public string Title(string language) => language == "en" ? TitleEn : TitleEs;
    /// <summary>
    /// Uses the same language rule as Title. This returns the article's own text only;
    /// CurrentDosyGuidance.ArticleText is the path that applies superseding texts.
    /// </summary>
    public string Text(string language) => language == "en" ? TextEn : TextEs;
}

/// <summary>The local help articles (the scientific knowledge the assistant was trained against).</summary>
public static class ScientificHelpKnowledge
{
    /// <summary>
    /// Every article below shares this label. SecondaryAdviceSnapshot.Articles copies it into the
    /// Source of each AssistantDocument it builds.
    /// </summary>
    private const string Source = "ResinDrareDex · ayuda científica / scientific help";
    /// <summary>
    /// Ids must be distinct, because Get returns the first article whose Id matches. List order
    /// also settles ties in Search. Keywords may be stems such as "integra" or "convec". Search
    /// trims each keyword and matches it in both directions, so the query word "convection" matches
    /// the stem "convec".
    /// </summary>
    public static IReadOnlyList<HelpArticle> Articles { get; } =
    [
        new("data", "Datos de una rampa", "Ramp data",
            "Una rampa es la serie de experimentos Bruker de una resina con gradiente creciente. Abra la carpeta de la resina: cada experimento numérico debe tener su fid/ser, acqus y, para ver el espectro, el procesado 1r.",
            "A ramp is the series of Bruker experiments of one resin with increasing gradient. Open the resin's folder: each numbered experiment needs its fid/ser, acqus and, to show the spectrum, the processed 1r.",
            Source, ["datos", "data", "bruker", "rampa", "ramp", "carpeta", "folder"]),
        new("peaks", "Señales e integración", "Signals and integration",
            "Cada señal se define por una región de ppm. La región debe contener la señal completa en todos los gradientes y no solaparse con otras; la atenuación se integra en esa región.",
            "Each signal is defined by a ppm region. The region must hold the whole signal at every gradient and not overlap others; attenuation is integrated over that region.",
            Source, ["pico", "peak", "señal", "signal", "integra", "región", "region"]),
        new("gradient", "Calibración del gradiente", "Gradient calibration",
            "D es inversamente proporcional al cuadrado del gradiente: un error del 5 % en g da un 10 % en D. Use la calibración de la sonda y compruébela con una referencia de D conocido.",
            "D is inversely proportional to the square of the gradient: a 5 % error in g gives 10 % in D. Use the probe calibration and check it with a reference of known D.",
            Source, ["gradiente", "gradient", "sonda", "probe", "calibra"]),
        new("temperature", "Temperatura", "Temperature",
            "D depende de la temperatura a través de T/η. Compare resultados a la misma temperatura o normalícelos con la temperatura registrada (TE) y la viscosidad del disolvente.",
            "D depends on temperature through T/η. Compare results at the same temperature or normalise them with the recorded temperature (TE) and the solvent viscosity.",
            Source, ["temperatura", "temperature", "viscosi", "te "]),
        new("reference", "Referencia interna", "Internal reference",
            "Una referencia interna corrige la viscosidad y la temperatura de cada tubo. Sin referencia, los D de tubos distintos no son comparables directamente.",
            "An internal reference corrects each tube's viscosity and temperature. Without a reference, D values from different tubes are not directly comparable.",
            Source, ["referencia", "reference", "ttms", "patrón", "standard"]),
        new("inversion", "Inversión y distribuciones", "Inversion and distributions",
            "La distribución de D sale de una inversión mal condicionada. Elija el método y la regularización con un criterio declarado y compruebe que los componentes persisten al variarla.",
            "The D distribution comes from an ill-conditioned inversion. Choose the method and regularisation with a stated criterion and check that the components persist when it varies.",
            Source, ["inversión", "inversion", "distribución", "distribution", "regulariz", "regularis", "método", "method"]),
        new("convection", "Convección", "Convection",
            "La convección hace que D aparente crezca con Δ. Compare dos Δ o use una secuencia compensada antes de confiar en D en disolventes poco viscosos.",
            "Convection makes the apparent D grow with Δ. Compare two Δ or use a compensated sequence before trusting D in low-viscosity solvents.",
            Source, ["convec", "flujo", "flow"]),
        new("dosy-map", "Mapa DOSY", "DOSY map",
            "El mapa DOSY coloca cada señal en su D. Señales de una misma molécula deben alinearse en D; una banda ancha o inclinada indica solapamiento, polidispersidad o un ajuste inestable.",
            "The DOSY map places each signal at its D. Signals of one molecule should line up in D; a broad or tilted band indicates overlap, polydispersity or an unstable fit.",
            Source, ["dosy", "mapa", "map", "banda", "band"]),
        new("mass", "Masa molecular (MwOSY)", "Molecular mass (MwOSY)",
            "La masa a partir de D necesita una calibración D = K·M^(−α) con patrones en el mismo disolvente y temperatura. Fuera del rango calibrado el resultado es una extrapolación.",
            "Mass from D needs a calibration D = K·M^(−α) with standards in the same solvent and temperature. Outside the calibrated range the result is an extrapolation.",
            Source, ["masa", "mass", "mwosy", "peso", "weight"]),
        new("spectrum", "Espectro de la rampa", "Ramp spectrum",
            "El espectro mostrado es el procesado 1r de un experimento de la rampa. Los máximos marcados sirven para navegar; no son asignaciones ni integrales.",
            "The spectrum shown is the processed 1r of one experiment of the ramp. Marked maxima are for navigation; they are neither assignments nor integrals.",
            Source, ["espectro", "spectrum", "1r", "ppm"]),
        new("assignment", "Asignación de señales", "Signal assignment",
            "Una coincidencia de desplazamiento químico con una región del catálogo es una hipótesis. Para asignar, compruebe las señales compañeras, el disolvente, el núcleo y que todas compartan el mismo D.",
            "A chemical-shift match with a catalogue region is a hypothesis. To assign, check the companion signals, the solvent, the nucleus and that all of them share the same D.",
            Source, ["asign", "assign", "candidat", "región", "region"]),
        new("identity", "Identidad química", "Chemical identity",
            "Ni un ppm ni un D identifican por sí solos una molécula. La identidad necesita evidencia independiente (patrón, espectro 2D, otra técnica) y se registra como decisión del usuario.",
            "Neither a ppm nor a D identifies a molecule by itself. Identity needs independent evidence (standard, 2D spectrum, another technique) and is recorded as the user's decision.",
            Source, ["identidad", "identity", "identific"]),
        new("limited", "Evidencia limitada", "Limited evidence",
            "Cuando la evidencia es parcial (una sola señal, solapamiento, poca atenuación), el resultado se presenta como limitado y no debe usarse para conclusiones cuantitativas.",
            "When evidence is partial (a single signal, overlap, little attenuation), the result is presented as limited and must not be used for quantitative conclusions.",
            Source, ["limitad", "limited", "parcial", "partial"]),
        new("normalization", "Normalización de D", "D normalisation",
            "D se normaliza con la referencia interna o con la temperatura y la viscosidad. La normalización cambia la escala de D, no la forma de la distribución, y debe declararse en el informe.",
            "D is normalised with the internal reference or with temperature and viscosity. Normalisation changes the D scale, not the distribution's shape, and must be declared in the report.",
            Source, ["normaliz", "normalis", "referencia", "reference", "temperatura", "temperature"]),
        new("components", "Componentes de la distribución", "Distribution components",
            "Un componente es un máximo de la distribución de D con su fracción de área. Compruebe que persiste al variar la regularización antes de interpretarlo como población.",
            "A component is a maximum of the D distribution with its area fraction. Check that it persists when regularisation varies before interpreting it as a population.",
            Source, ["componente", "component", "gauss"]),
        new("summary", "Resumen de la resina", "Resin summary",
            "El resumen de la resina combina las señales marcadas como incluidas con el componente guardado de cada una. Las señales independientes quedan fuera del resumen.",
            "The resin summary combines the signals marked as included with each one's saved component. Independent signals stay outside the summary.",
            Source, ["resumen", "summary", "incluid", "included"]),
        new("result-validity", "Validez del resultado", "Result validity",
            "Un resultado es válido para la configuración con la que se calculó. Si los datos, las señales o los ajustes cambiaron, recalcule; un R² alto no valida la identidad ni la calibración.",
            "A result is valid for the configuration it was computed with. If data, signals or settings changed, recalculate; a high R² does not validate identity or calibration.",
            Source, ["validez", "validity", "r²", "r2", "recalcul"]),
        new("provenance", "Trazabilidad", "Provenance",
            "Cada resultado guarda las huellas de los ficheros originales, la configuración y la versión del programa, para poder comprobar después qué se calculó y con qué.",
            "Each result keeps the fingerprints of the original files, the configuration and the program version, so what was computed and from what can be checked later.",
            Source, ["trazab", "provenance", "huella", "fingerprint", "sha"]),
        new("report", "Informes", "Reports",
            "Un informe reúne los resultados guardados con su configuración y su trazabilidad. Recalcule antes de informar si la configuración actual no coincide con la del resultado.",
            "A report gathers the saved results with their configuration and traceability. Recalculate before reporting if the current configuration does not match the result's.",
            Source, ["informe", "report", "exportar", "export"]),
    ];

    /// <summary>
    /// Static initialisers run in declaration order, so this must stay below Articles. If it were
    /// moved above, Articles would still be null when it is hashed.
    /// </summary>
    public static string Sha256 { get; } = GuidanceSet.Sha256("scientific_help", Articles);

    /// <summary>
    /// The Id comparison is ordinal and case-sensitive. An unknown Id throws rather than returning
    /// null. SecondaryAdviceSnapshot.Articles calls this for each Id it receives, so one bad Id
    /// there fails the whole call instead of being skipped.
    /// </summary>
    public static HelpArticle Get(string id) =>
        Articles.FirstOrDefault(a => a.Id == id) ?? throw new KeyNotFoundException("Unknown help article: " + id);

    /// <summary>Articles ranked by how many query words they mention (title, text or keywords, either language).</summary>
    public static HelpArticle[] Search(string query, int maximum)
    {
        // Words of two characters or fewer are dropped. For example, "¿Qué es D?" splits into
        // "Qué", "es" and "D", and only "Qué" is kept. The colon is not a separator here, so "D:"
        // stays a single two-character word and is dropped.
        var words = query.Split([' ', ',', ';', '.', '?', '¿', '!', '¡', '\t', '\n'], StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 2).ToArray();
        // A query that is empty or made only of short words returns an empty array without
        // scanning any article.
        if (words.Length == 0) return [];
        // The score counts distinct query words that match at least once, not how many times they
        // occur. A word matches if it is a case-insensitive substring of the four titles and texts
        // joined together. It also matches if a trimmed keyword contains it or it contains a
        // trimmed keyword. Example: for "gradient calibration", the gradient article scores 2,
        // since "gradient" is a keyword and "calibration" is in TitleEn. The data article scores 1
        // through "increasing gradient". Articles scoring zero are removed. OrderByDescending is
        // stable, so equal scores keep catalogue order. Take caps the result, and a maximum of
        // zero or less returns nothing.
        return Articles
            .Select(a => (Article: a, Score: words.Count(w => (a.TitleEs + " " + a.TitleEn + " " + a.TextEs + " " + a.TextEn).Contains(w, StringComparison.OrdinalIgnoreCase)
                                                          || a.Keywords.Any(k => k.Trim().Contains(w, StringComparison.OrdinalIgnoreCase) || w.Contains(k.Trim(), StringComparison.OrdinalIgnoreCase)))))
            .Where(x => x.Score > 0).OrderByDescending(x => x.Score).Take(maximum).Select(x => x.Article).ToArray();
    }
}

/// <summary>
/// DOSY guidance of the current runtime: texts that supersede a help article where the program's
/// DOSY behaviour has moved on, and the reference list shown with DOSY results.
/// </summary>
public static class CurrentDosyGuidance
{
    /// <summary>
    /// Keys are article Ids compared ordinally, and only "dosy-map" and "mass" are overridden. An
    /// override replaces the text in both languages. The title still comes from the HelpArticle.
    /// </summary>
    private static readonly Dictionary<string, (string Es, string En)> Superseding = new(StringComparer.Ordinal)
    {
        ["dosy-map"] = (
            "El mapa DOSY coloca cada señal en su D medido o calibrado con la referencia interna. Las señales de una misma molécula deben alinearse en D. La proyección lateral suma el mapa sobre ppm: cada banda es una hipótesis de población, no una identificación. Una banda ancha o inclinada indica solapamiento, polidispersidad o un ajuste inestable.",
            "The DOSY map places each signal at its D, measured or calibrated with the internal reference. Signals of one molecule should line up in D. The lateral projection sums the map over ppm: each band is a population hypothesis, not an identification. A broad or tilted band indicates overlap, polydispersity or an unstable fit."),
        ["mass"] = (
            "MwOSY convierte D en masa con una ley D = K·M^(−α): PS o PPG a alta dilución, o un único modelo empírico de concentración desarrollado con PS. Fuera del rango calibrado el resultado es una extrapolación y se marca como tal.",
            "MwOSY converts D into mass with a law D = K·M^(−α): PS or PPG at high dilution, or one shared empirical concentration model developed with PS. Outside the calibrated range the result is an extrapolation and is flagged as such."),
    };
    /// <summary>
    /// Entries are shown in this array order by References and hashed in the same order by Sha256.
    /// Each pair holds the Spanish and English citation.
    /// </summary>
    private static readonly (string Es, string En)[] ReferenceList =
    [
        ("Stejskal y Tanner, J. Chem. Phys. 42 (1965) 288.", "Stejskal and Tanner, J. Chem. Phys. 42 (1965) 288."),
        ("Johnson, Prog. Nucl. Magn. Reson. Spectrosc. 34 (1999) 203.", "Johnson, Prog. Nucl. Magn. Reson. Spectrosc. 34 (1999) 203."),
        ("Morris, Diffusion-ordered spectroscopy, eMagRes (2007).", "Morris, Diffusion-ordered spectroscopy, eMagRes (2007)."),
    ];

    /// <summary>
    /// The superseding entries are sorted by key with an ordinal comparer before hashing, because
    /// Dictionary enumeration order is not guaranteed. This keeps the hash input independent of
    /// insertion order. The reference list keeps its array order. Like
    /// ScientificHelpKnowledge.Sha256, this must stay below the two fields it reads.
    /// </summary>
    public static string Sha256 { get; } = GuidanceSet.Sha256("current_dosy_guidance", new { superseding = Superseding.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new[] { p.Key, p.Value.Es, p.Value.En }), references = ReferenceList.Select(r => new[] { r.Es, r.En }) });

    /// <summary>
    /// Looks up the article's Id among the overrides and applies the same "en" rule as HelpArticle.
    /// For example, "mass" with "en" returns the superseding English text, while "gradient" with
    /// "en" falls back to its TextEn. Only the Id is used; the article's stored text is ignored
    /// when an override exists.
    /// </summary>
    public static string ArticleText(HelpArticle article, string language) =>
        Superseding.TryGetValue(article.Id, out var text) ? (language == "en" ? text.En : text.Es) : article.Text(language);

    /// <summary>
    /// The heading is chosen by language, and the citations are joined with single spaces. For "en"
    /// the result is "References: Stejskal and Tanner, … 288. Johnson, … 203. Morris, …", in array
    /// order; any other language gives the "Referencias: " form.
    /// </summary>
    public static string References(string language) =>
        (language == "en" ? "References: " : "Referencias: ") + string.Join(" ", ReferenceList.Select(r => language == "en" ? r.En : r.Es));
}
