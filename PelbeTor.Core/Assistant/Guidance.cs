/*
 * Holds the program's bilingual guidance knowledge as fixed arrays of GuidanceEntry, grouped by
 * topic into static classes that each pair a Kind and a Source line with their Entries.
 * GuidanceSet supplies the shared mechanics each topic class forwards to: turning an entry into an
 * AssistantDocument in the requested language, keyword retrieval by case-insensitive substring,
 * and a SHA-256 fingerprint of the serialized kind and content. Some topic classes add more:
 * question classifiers that route a question to a domain, a plot legend, or method guide cards.
 * ImpurityReleasePolicy decides from document kinds whether impurity guidance must stay
 * documentary, and BeatrixRag.Search uses that decision to attach a warning to each matching hit.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>One bilingual guidance document; Keywords (both languages) drive retrieval.</summary>
public sealed record GuidanceEntry(string Id, string Source, string TitleEs, string TextEs, string TitleEn, string TextEn, string[] Keywords)
{
    /// <summary>
    /// Only the exact string "en" selects the English title and text; any other value, including
    /// "EN" or an empty string, falls back to Spanish. The kind comes from the caller, so one entry
    /// type serves every set, and BeatrixRag.Search later prefixes the id with that kind to build a
    /// fragment id.
    /// </summary>
    public AssistantDocument Document(string language, string kind) =>
        language == "en" ? new(Id, TitleEn, TextEn, Source, kind) : new(Id, TitleEs, TextEs, Source, kind);
    /// <summary>
    /// A match needs just one keyword occurring anywhere in the question, ignoring case. Keywords
    /// are often stems, so "convec" matches both "convection" and "convección", and short ones also
    /// match inside longer words: "tms" matches "TTMS". A null question throws here, which is why
    /// GuidanceSet.Retrieve checks for it first.
    /// </summary>
    public bool Matches(string question) => Keywords.Any(k => question.Contains(k, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Shared mechanics of the guidance sets: documents by language, keyword retrieval and the content fingerprint.</summary>
public static class GuidanceSet
{
    /// <summary>
    /// Keeps every entry in its declared order with no filtering, projected into the requested
    /// language and stamped with the given kind. Each call builds a new array.
    /// </summary>
    public static AssistantDocument[] Documents(IEnumerable<GuidanceEntry> entries, string kind, string language) =>
        entries.Select(e => e.Document(language, kind)).ToArray();
    /// <summary>
    /// A null, empty or whitespace question returns an empty array before any keyword test, so
    /// Matches is never called on null. Otherwise the result keeps declaration order and does not
    /// rank entries. For example, "Is there flow in CDCl3?" returns only the "convection" entry,
    /// because "flow" is a keyword of that entry and of no other entry in the convection set.
    /// </summary>
    public static AssistantDocument[] Retrieve(IEnumerable<GuidanceEntry> entries, string kind, string question, string language) =>
        string.IsNullOrWhiteSpace(question) ? [] : entries.Where(e => e.Matches(question)).Select(e => e.Document(language, kind)).ToArray();
    /// <summary>
    /// SHA-256 (uppercase hex) of everything the set holds, kind included, so any edit of the
    /// knowledge gives a new fingerprint and a model trained on the old text no longer matches.
    /// </summary>
    public static string Sha256<T>(string kind, T content) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { kind, content }, LocalAssistantContract.JsonOptions)));
}

public static partial class ConvectionGuidance
{
    /// <summary>
    /// Besides naming the set, this value is the prefix BeatrixRag.Search puts on fragment ids, for
    /// example "original_convection_guidance:convection". It is also hashed into Sha256, so
    /// renaming it changes both the cited ids and the fingerprint.
    /// </summary>
    public const string Kind = "original_convection_guidance";
    /// <summary>
    /// Every entry of the set shares this source line. Because Source is a property of each
    /// serialized entry, editing it changes Sha256 even when no text changes.
    /// </summary>
    private const string Source = "Beatrix convection guide · doi:10.1016/j.jmr.2014.12.006 · doi:10.3390/molecules27196399";
    /// <summary>
    /// Ids only need to be distinct within this Kind, since fragment ids carry the kind. Two
    /// entries with the same id here would give two hits with one fragment id, and
    /// BeatrixChat.Evidence, which fills its dictionary by indexer, would keep only the last
    /// passage. The Keywords of each entry drive Retrieve, and they are hashed into Sha256 too.
    /// </summary>
    public static readonly GuidanceEntry[] Entries =
    [
        new("convection", Source, "Convección en DOSY",
            "Un gradiente de temperatura en el tubo produce flujo convectivo. El flujo añade una atenuación que depende de la velocidad y crece con el tiempo de difusión Δ, de modo que el D aparente sale mayor que el real. Los disolventes poco viscosos (CDCl3, acetona, metanol) y las temperaturas alejadas de la ambiente son los casos más expuestos.",
            "Convection in DOSY",
            "A temperature gradient in the tube drives convective flow. Flow adds a velocity-dependent attenuation that grows with the diffusion time Δ, so the apparent D comes out larger than the true one. Low-viscosity solvents (CDCl3, acetone, methanol) and temperatures far from ambient are the most exposed cases.",
            ["convec", "flujo", "flow", "velocidad", "velocity"]),
        new("validity", Source, "Validez del diagnóstico y de la corrección",
            "Un diagnóstico de convección sólo es válido si se midió más de un Δ (o una secuencia compensada de doble eco estimulado) en las mismas condiciones. Si D no cambia con Δ dentro de la incertidumbre, no hay evidencia de convección. Una corrección sólo procede cuando la velocidad ajustada es identificable y los residuos son ruido blanco.",
            "Validity of the diagnosis and the correction",
            "A convection diagnosis is valid only when more than one Δ (or a compensated double-stimulated-echo sequence) was measured under the same conditions. If D does not change with Δ within its uncertainty, there is no evidence of convection. A correction applies only when the fitted velocity is identifiable and the residuals are white noise.",
            ["validez", "validity", "válid", "valid", "corrección", "correction", "doble eco", "double stimulated"]),
        new("FLOW_safety", Source, "Seguridad: el diagnóstico no cambia resultados",
            "El diagnóstico de convección es de sólo lectura: no modifica D, distribuciones ni informes. Ninguna corrección se aplica automáticamente; requiere revisión y aprobación explícitas, y los bloqueos no se eliminan con un R² alto.",
            "Safety: the diagnosis does not change results",
            "The convection diagnosis is read-only: it does not modify D, distributions or reports. No correction is applied automatically; it needs explicit review and approval, and a high R² does not remove the gates.",
            ["aplicar", "apply", "aprobar", "approve", "seguridad", "safety", "corrección", "correction"]),
        new("FLOW_identifiability", Source, "Identificabilidad de velocidad y difusión",
            "Con un único Δ el término de flujo se confunde con la difusión: velocidad y D no pueden separarse. Se necesitan al menos dos Δ (o dos tiempos de difusión con el mismo rango de b) para estimar ambos; si los intervalos de confianza se solapan con cero velocidad, no hay flujo identificable.",
            "Identifiability of velocity and diffusion",
            "With a single Δ the flow term is confounded with diffusion: velocity and D cannot be separated. At least two Δ (or two diffusion times over the same b range) are needed to estimate both; if the confidence intervals overlap zero velocity, no flow is identifiable.",
            ["identific", "identifiab", "separar", "separate", "Δ", "delta"]),
        new("FLOW_validation", Source, "Validación con una referencia",
            "Valide con una señal de referencia conocida (residuo del disolvente o TTMS) medida en la misma rampa: su D debe coincidir con el valor bibliográfico a la misma temperatura y no debe crecer con Δ. Una referencia que se desvía indica convección o una calibración de gradiente errónea.",
            "Validation against a reference",
            "Validate with a known reference signal (solvent residual or TTMS) measured in the same ramp: its D must match the literature value at the same temperature and must not grow with Δ. A deviating reference indicates convection or a wrong gradient calibration.",
            ["validar", "validat", "referencia", "reference", "ttms"]),
        new("FLOW_noise", Source, "Ruido y residuos",
            "Los residuos del ajuste deben parecer ruido blanco. Una tendencia con el gradiente, oscilaciones o una curvatura sistemática indican un modelo incorrecto (convección, varias especies o gradiente no lineal). Explorar el ruido no lo aprueba ni desbloquea la corrección.",
            "Noise and residuals",
            "Fit residuals must look like white noise. A trend with gradient, oscillations or systematic curvature indicate a wrong model (convection, several species or a nonlinear gradient). Exploring the noise neither approves it nor unlocks the correction.",
            ["ruido", "noise", "residu", "blanco", "white"]),
    ];
    /// <summary>
    /// Gives the whole set in the requested language. Callers that need every passage use this
    /// instead of Retrieve.
    /// </summary>
    public static AssistantDocument[] Documents(string language) => GuidanceSet.Documents(Entries, Kind, language);
    /// <summary>
    /// Unlike Documents, this returns only the entries whose keywords occur in the question. Of the
    /// guidance classes here, only this one and ImpurityGuidance expose it.
    /// </summary>
    public static AssistantDocument[] Retrieve(string question, string language) => GuidanceSet.Retrieve(Entries, Kind, question, language);
    /// <summary>
    /// The value is computed once, during type initialization. Static initializers run in textual
    /// order, so Entries is already filled when this runs; moving this line above Entries would
    /// hash a null content.
    /// </summary>
    public static string Sha256 { get; } = GuidanceSet.Sha256(Kind, Entries);
    /// <summary>
    /// This list is narrower than the union of the entry keywords. For example, "Is the correction
    /// valid?" retrieves the "validity" and "FLOW_safety" entries through Retrieve, but IsQuestion
    /// is false for it because none of these words occurs in it. Only "doble eco" and "double
    /// stimulated" come from outside the "convection" entry's keyword list.
    /// </summary>
    private static readonly string[] QuestionWords = ["convec", "flujo", "flow", "velocidad", "velocity", "doble eco", "double stimulated"];
    /// <summary>Whether a question is about convection/flow, which routes it to the convection domain.</summary>
    public static bool IsQuestion(string question) => QuestionWords.Any(w => question.Contains(w, StringComparison.OrdinalIgnoreCase));
}

public static partial class WindowGuidance
{
    /// <summary>
    /// Forms the fragment-id prefix and part of the fingerprint for the window guidance, as Kind
    /// does in the other sets.
    /// </summary>
    public const string Kind = "beatrix_window_guidance";
    /// <summary>
    /// Shared by all window entries. Editing it changes Sha256.
    /// </summary>
    private const string Source = "ResinDrareDex · guía de ventanas / window guide";
    /// <summary>
    /// This class has no Retrieve, so its Keywords are never used for matching here. They are still
    /// serialized into Sha256, so editing them changes the fingerprint.
    /// </summary>
    public static readonly GuidanceEntry[] Entries =
    [
        new("WINDOW_scope", Source, "Alcance de Beatrix en esta ventana",
            "Beatrix lee sólo el estado visible de la ventana y las fuentes suministradas. No calcula, no asigna identidades y no aprueba correcciones; cambiar de ventana no modifica resultados.",
            "Beatrix's scope in this window",
            "Beatrix reads only the visible window state and the supplied sources. It does not calculate, assign identities or approve corrections; changing windows does not modify results.",
            ["ventana", "window", "alcance", "scope", "siguiente paso", "next step"]),
        new("WINDOW_components", Source, "Revisar componentes de la distribución",
            "Cada componente es un máximo de la distribución de D. Revise su fracción de área, su anchura y si se mantiene al cambiar la regularización. La selección del resumen sólo se guarda al pulsar Aplicar; el selector es un borrador.",
            "Reviewing distribution components",
            "Each component is a maximum of the D distribution. Review its area fraction, its width and whether it persists when regularisation changes. The summary selection is saved only when you press Apply; the selector is a draft.",
            ["componente", "component", "distribución", "distribution", "resumen", "summary"]),
        new("WINDOW_autofit", Source, "Ajustar los ejes del mapa",
            "Ajustar los ejes a las señales visibles cambia sólo el rango mostrado de ppm y de D. No cambia datos, ajustes ni resultados guardados.",
            "Fitting the map axes",
            "Fitting the axes to the visible signals changes only the displayed ppm and D ranges. It does not change data, fits or saved results.",
            ["eje", "axis", "axes", "zoom", "rango", "range"]),
        new("WINDOW_convection", Source, "Antes de aplicar una corrección de convección",
            "Compruebe que el diagnóstico usa más de un Δ, que la referencia interna no se desvía y que los residuos son ruido blanco. Los bloqueos del diagnóstico deben resolverse; la corrección nunca se aplica sola.",
            "Before applying a convection correction",
            "Check that the diagnosis uses more than one Δ, that the internal reference does not deviate and that the residuals are white noise. The diagnosis gates must be resolved; the correction is never applied by itself.",
            ["convec", "corrección", "correction"]),
    ];
    /// <summary>
    /// Returns all four window entries in the requested language, in declaration order.
    /// </summary>
    public static AssistantDocument[] Documents(string language) => GuidanceSet.Documents(Entries, Kind, language);
    /// <summary>
    /// Computed once after Entries is initialized, so it covers ids, sources, both languages and
    /// keywords.
    /// </summary>
    public static string Sha256 { get; } = GuidanceSet.Sha256(Kind, Entries);
}

public static partial class ProjectionGuidance
{
    /// <summary>
    /// Forms the fragment-id prefix and part of the fingerprint for the projection guidance.
    /// </summary>
    public const string Kind = "local_projection_guidance";
    /// <summary>
    /// Shared by both projection entries and hashed with them.
    /// </summary>
    private const string Source = "ResinDrareDex · proyección lateral DOSY / DOSY lateral projection";
    /// <summary>
    /// Two entries, with no Retrieve in this class. Their keywords are kept in the data and the
    /// hash only.
    /// </summary>
    public static readonly GuidanceEntry[] Entries =
    [
        new("PROJECTION_interpretation", Source, "Interpretar la proyección lateral",
            "La proyección lateral suma el mapa DOSY sobre el desplazamiento químico. Cada banda es una población de difusión: su posición da D (y, con Stokes-Einstein, un radio hidrodinámico). Una banda es una hipótesis; señales solapadas dan un D promedio y no prueban una sola especie.",
            "Interpreting the lateral projection",
            "The lateral projection sums the DOSY map over chemical shift. Each band is a diffusion population: its position gives D (and, through Stokes-Einstein, a hydrodynamic radius). A band is a hypothesis; overlapping signals give an averaged D and do not prove a single species.",
            ["proyección", "projection", "banda", "band", "lateral"]),
        new("PROJECTION_width", Source, "Anchura de las bandas",
            "La anchura de una banda refleja la regularización y el ruido además de la polidispersidad. No lea la anchura como distribución de masas sin una calibración y sin comprobar su estabilidad frente a la regularización.",
            "Band width",
            "A band's width reflects regularisation and noise as well as polydispersity. Do not read the width as a mass distribution without a calibration and without checking its stability against regularisation.",
            ["anchura", "width", "polidispers", "polydispers"]),
    ];
    /// <summary>
    /// Returns both projection entries in the requested language.
    /// </summary>
    public static AssistantDocument[] Documents(string language) => GuidanceSet.Documents(Entries, Kind, language);
    /// <summary>
    /// Fixed at type initialization, after Entries. Legend text is not part of Entries, so editing
    /// the legend does not change this fingerprint.
    /// </summary>
    public static string Sha256 { get; } = GuidanceSet.Sha256(Kind, Entries);

    /// <summary>Legend of the lateral projection for the state the plot is in.</summary>
    public static string Legend(bool active, bool dictionaryMarginal, string language, bool mixtureLobes = false)
    {
        // The same exact "en" test as GuidanceEntry.Document: any other language string yields
        // Spanish text.
        bool en = language == "en";
        // With no active projection the method returns at once, and dictionaryMarginal and
        // mixtureLobes are ignored.
        if (!active) return en ? "Lateral projection: none active. The map shows D per signal." : "Proyección lateral: ninguna activa. El mapa muestra D por señal.";
        // dictionaryMarginal is tested first, so it wins when both flags are true. For example,
        // active with dictionaryMarginal and mixtureLobes both true in English gives "marginal of
        // the Gaussian dictionary fit". Only when both flags are false is the shape the plain sum
        // over ppm.
        string shape = dictionaryMarginal
            ? (en ? "marginal of the Gaussian dictionary fit" : "marginal del ajuste con diccionario gaussiano")
            : mixtureLobes
                ? (en ? "mixture lobes of the decomposition" : "lóbulos de mezcla de la descomposición")
                : (en ? "sum of the map over ppm" : "suma del mapa sobre ppm");
        // The shape is placed between a fixed prefix and a fixed closing sentence. For example,
        // active, neither flag, "en" yields "Lateral projection: sum of the map over ppm. Each
        // band is a diffusion population hypothesis, not an identification."
        return (en ? "Lateral projection: " : "Proyección lateral: ") + shape + (en ? ". Each band is a diffusion population hypothesis, not an identification." : ". Cada banda es una hipótesis de población de difusión, no una identificación.");
    }
}

public static partial class DosyGuidance
{
    /// <summary>
    /// Forms the fragment-id prefix and part of the fingerprint for the DOSY guidance.
    /// </summary>
    public const string Kind = "local_dosy_guidance";
    /// <summary>
    /// The source line shared by every DOSY entry, which is hashed with them.
    /// </summary>
    private const string Source = "ResinDrareDex · guía DOSY / DOSY guide · Stejskal & Tanner, J. Chem. Phys. 42 (1965) 288";
    /// <summary>
    /// Three entries on attenuation, the distribution inversion and mass estimation. Their keywords
    /// are stored and hashed, but this class offers no Retrieve.
    /// </summary>
    public static readonly GuidanceEntry[] Entries =
    [
        new("DOSY_attenuation", Source, "Atenuación de Stejskal-Tanner",
            "La señal decae como I = I0·exp(−D·γ²·g²·δ²·(Δ − δ/3)). Una rampa útil atenúa la señal de interés al menos un 80-95 %; si la atenuación es escasa, D queda mal determinado, y los puntos finales con poca señal/ruido pesan mucho en el ajuste.",
            "Stejskal-Tanner attenuation",
            "The signal decays as I = I0·exp(−D·γ²·g²·δ²·(Δ − δ/3)). A useful ramp attenuates the signal of interest by at least 80-95 %; with little attenuation D is poorly determined, and final points with low signal-to-noise weigh heavily in the fit.",
            ["atenuación", "attenuation", "stejskal", "gradiente", "gradient"]),
        new("DOSY_distribution", Source, "La distribución de D es una inversión mal condicionada",
            "La inversión de Laplace es mal condicionada: la forma de la distribución depende de la regularización y del ruido. No interprete máximos pequeños como especies sin comprobar que persisten al variar la regularización y que aparecen en más de una señal.",
            "The D distribution is an ill-conditioned inversion",
            "The Laplace inversion is ill-conditioned: the distribution's shape depends on regularisation and noise. Do not interpret small maxima as species without checking that they persist when regularisation varies and appear in more than one signal.",
            ["distribución", "distribution", "laplace", "inversión", "inversion"]),
        new("DOSY_mwosy", Source, "Masa molecular a partir de D (MwOSY)",
            "La masa se estima con una ley de potencias D = K·M^(−α) calibrada con patrones (PS o PPG) en el mismo disolvente, temperatura y concentración. Sólo es válida dentro del rango calibrado y para polímeros de conformación semejante.",
            "Molecular mass from D (MwOSY)",
            "Mass is estimated with a power law D = K·M^(−α) calibrated with standards (PS or PPG) in the same solvent, temperature and concentration. It is valid only inside the calibrated range and for polymers of similar conformation.",
            ["masa", "mass", "mwosy", "peso molecular", "molecular weight", "calibra"]),
    ];
    /// <summary>
    /// Returns all DOSY entries in the requested language.
    /// </summary>
    public static AssistantDocument[] Documents(string language) => GuidanceSet.Documents(Entries, Kind, language);
    /// <summary>
    /// Computed once from Kind and Entries, after Entries is initialized.
    /// </summary>
    public static string Sha256 { get; } = GuidanceSet.Sha256(Kind, Entries);
}

/// <summary>A method's guide card in the inversion settings.</summary>
public sealed record InversionMethodGuide(string Name, string PurposeEs, string PurposeEn, string ParametersEs, string ParametersEn)
{
    /// <summary>
    /// The exact "en" rule applies again: anything else returns the Spanish purpose.
    /// </summary>
    public string Purpose(string language) => language == "en" ? PurposeEn : PurposeEs;
    /// <summary>
    /// The same language rule, for the parameter text shown on the card.
    /// </summary>
    public string Parameters(string language) => language == "en" ? ParametersEn : ParametersEs;
}

public static partial class InversionGuidance
{
    /// <summary>
    /// Forms the fragment-id prefix and part of the fingerprint for the inversion guidance.
    /// </summary>
    public const string Kind = "original_inversion_guidance";
    /// <summary>
    /// Shared by the three inversion entries. The guide cards below carry no source.
    /// </summary>
    private const string Source = "ResinDrareDex · guía de métodos de inversión / inversion methods guide";
    /// <summary>
    /// Keyword guidance on NNLS, regularisation and grid choice. The method cards are kept
    /// separately in Guides.
    /// </summary>
    public static readonly GuidanceEntry[] Entries =
    [
        new("METHOD_nnls", Source, "NNLS sobre una rejilla de D",
            "El ajuste no negativo por mínimos cuadrados reparte la señal entre valores de D de una rejilla fija. Sin regularización da soluciones dispersas y sensibles al ruido: máximos estrechos que pueden desdoblarse o desaparecer con otra rejilla.",
            "NNLS on a D grid",
            "Non-negative least squares shares the signal among D values of a fixed grid. Without regularisation it gives sparse, noise-sensitive solutions: narrow maxima that can split or vanish with another grid.",
            ["nnls", "no negativ", "non-negativ", "rejilla", "grid"]),
        new("METHOD_regularization", Source, "Regularización y elección de α",
            "La regularización de Tikhonov suaviza la distribución a cambio de ensancharla. El parámetro α debe elegirse con un criterio declarado (curva L, validación cruzada generalizada o discrepancia) y comprobarse que las conclusiones no cambian con α vecinos.",
            "Regularisation and choosing α",
            "Tikhonov regularisation smooths the distribution at the cost of broadening it. α must be chosen with a stated criterion (L-curve, generalised cross-validation or discrepancy) and the conclusions checked not to change with neighbouring α.",
            ["regulariz", "regularis", "tikhonov", "alfa", "alpha", "α", "curva l", "l-curve"]),
        new("METHOD_grid", Source, "Rango y densidad de la rejilla",
            "La rejilla de D debe cubrir con margen el intervalo de las señales (por ejemplo una década a cada lado) y ser logarítmica. Demasiados puntos no añaden resolución: la resolución la limitan el ruido y el rango de b.",
            "Grid range and density",
            "The D grid must cover the signals' interval with margin (for example one decade on each side) and be logarithmic. More points do not add resolution: resolution is limited by noise and the b range.",
            ["rejilla", "grid", "bins", "rango", "range", "logarítm", "logarithm"]),
    ];
    /// <summary>Guide cards of the grid methods (InversionSettings.GridMethods), part of this class's knowledge.</summary>
    public static readonly InversionMethodGuide[] Guides =
    [
        new("nnls", "Mínimos cuadrados no negativos sobre la rejilla de D, sin penalización: la referencia más directa y la más sensible al ruido.", "Non-negative least squares on the D grid, without penalty: the most direct reference and the most noise-sensitive.", "Rejilla (tamaño, intervalo, espaciado) y tolerancia. Sin α.", "Grid (size, interval, spacing) and tolerance. No α."),
        new("tikhonov", "NNLS con penalización de Tikhonov: suaviza la distribución a costa de ensancharla.", "NNLS with a Tikhonov penalty: smooths the distribution at the cost of broadening it.", "α y orden de la diferencia (0 amplitud, 1 pendiente, 2 curvatura); rejilla.", "α and difference order (0 amplitude, 1 slope, 2 curvature); grid."),
        new("flint", "FLINT: inversión rápida de Laplace con regularización de Tikhonov y proyección no negativa.", "FLINT: fast Laplace inversion with Tikhonov regularisation and non-negative projection.", "α, iteraciones máximas y tolerancia; rejilla.", "α, maximum iterations and tolerance; grid."),
        new("gnat_ilt_nnls", "Inversión de Laplace al estilo GNAT: NNLS regularizado con operador de diferencias.", "GNAT-style Laplace inversion: regularised NNLS with a difference operator.", "α y orden de la diferencia; rejilla.", "α and difference order; grid."),
        new("kaczmarz", "Método de Kaczmarz (acción por filas) con proyección no negativa; la regularización limita el sobreajuste.", "Kaczmarz row-action method with non-negative projection; regularisation limits overfitting.", "α, iteraciones máximas y tolerancia; rejilla.", "α, maximum iterations and tolerance; grid."),
        new("l1_ls_nonnegative", "Mínimos cuadrados con penalización L1 no negativa: favorece pocas componentes estrechas.", "Non-negative L1-penalised least squares: favours few narrow components.", "α (peso L1), iteraciones y tolerancia; rejilla.", "α (L1 weight), iterations and tolerance; grid."),
        new("flint_fista", "FLINT acelerado con FISTA: mismo problema regularizado, convergencia más rápida.", "FLINT accelerated with FISTA: the same regularised problem, faster convergence.", "α, iteraciones máximas y tolerancia; rejilla.", "α, maximum iterations and tolerance; grid."),
        new("omp", "Búsqueda ortogonal de coincidencias (OMP): selecciona de forma voraz unas pocas D de la rejilla.", "Orthogonal matching pursuit (OMP): greedily selects a few D values of the grid.", "Número de componentes/iteraciones y tolerancia; sin α.", "Number of components/iterations and tolerance; no α."),
        new("brd", "Método de Butler-Reeds-Dawson: Tikhonov resuelto en el espacio de datos reducido.", "Butler-Reeds-Dawson method: Tikhonov solved in the reduced data space.", "α (o su búsqueda) y rejilla.", "α (or its search) and grid."),
        new("pdhg_l1", "Algoritmo primal-dual (PDHG) con penalización L1: soluciones dispersas con restricciones de no negatividad.", "Primal-dual hybrid gradient (PDHG) with an L1 penalty: sparse solutions under non-negativity.", "α (peso L1), iteraciones y tolerancia; rejilla.", "α (L1 weight), iterations and tolerance; grid."),
        new("itamed", "ITAMeD: umbralización iterativa para decaimientos multiexponenciales (dispersión L1).", "ITAMeD: iterative thresholding for multi-exponential decays (L1 sparsity).", "α (umbral L1), iteraciones y tolerancia; rejilla.", "α (L1 threshold), iterations and tolerance; grid."),
        new("elastic_net", "Red elástica: combina L1 (dispersión) y L2 (suavidad) en una sola penalización.", "Elastic net: combines L1 (sparsity) and L2 (smoothness) in one penalty.", "α (L2), orden de la diferencia y peso L1 separado; rejilla.", "α (L2), difference order and a separate L1 weight; grid."),
        new("group_sparse", "Dispersión por grupos: las señales comparten soporte de D; útil con varias señales de la misma especie.", "Group sparsity: signals share a D support; useful with several signals of the same species.", "α (peso de grupo), iteraciones; requiere varias señales activas.", "α (group weight), iterations; needs several enabled signals."),
        new("train", "TRAIN: algoritmo iterativo con parada por discrepancia frente al ruido estimado.", "TRAIN: iterative algorithm stopped by discrepancy against the estimated noise.", "Factor de terminación TRAIN, radio de ruido e iteraciones; rejilla.", "TRAIN termination factor, noise radius and iterations; grid."),
        new("curvature_reweighted", "Penalización de curvatura reponderada: suaviza donde no hay picos y conserva máximos definidos.", "Reweighted curvature penalty: smooths where there are no peaks and keeps defined maxima.", "α, orden de la diferencia, iteraciones externas; rejilla.", "α, difference order, outer iterations; grid."),
        new("palma", "PALMA: combina dispersión L1 y máxima entropía para equilibrar picos estrechos y anchos.", "PALMA: combines L1 sparsity and maximum entropy to balance narrow and broad peaks.", "α (L1), peso de entropía e iteraciones; rejilla.", "α (L1), entropy weight and iterations; grid."),
        new("lowrank_sparse", "Descomposición de bajo rango más dispersa sobre todas las señales a la vez.", "Low-rank plus sparse decomposition over all signals at once.", "α, peso de bajo rango y peso L1; requiere varias señales activas.", "α, low-rank weight and L1 weight; needs several enabled signals."),
        new("reweighted_lowrank_sparse", "Versión reponderada iterativamente de la descomposición bajo rango + dispersa.", "Iteratively reweighted version of the low-rank + sparse decomposition.", "α, pesos de bajo rango y L1, iteraciones externas; requiere varias señales activas.", "α, low-rank and L1 weights, outer iterations; needs several enabled signals."),
    ];
    /// <summary>
    /// Returns only the three Entries as documents; the Guides cards are not turned into documents
    /// here.
    /// </summary>
    public static AssistantDocument[] Documents(string language) => GuidanceSet.Documents(Entries, Kind, language);
    /// <summary>
    /// Unlike the other sets, the hashed content is an object holding both Entries and Guides, so
    /// editing any card text also changes the fingerprint. Both arrays are declared above this line
    /// and are therefore already initialized when it runs.
    /// </summary>
    public static string Sha256 { get; } = GuidanceSet.Sha256(Kind, new { entries = Entries, guides = Guides });
    /// <summary>
    /// The lookup is an exact, case-sensitive comparison on Name, and the first card found wins.
    /// For example, "tikhonov" returns its card, while "Tikhonov" or an unlisted method throws
    /// KeyNotFoundException with the method name in the message.
    /// </summary>
    public static InversionMethodGuide Get(string method) =>
        Guides.FirstOrDefault(g => g.Name == method) ?? throw new KeyNotFoundException("No guide for inversion method " + method);
    private static readonly string[] MethodWords = ["método", "method", "inversión", "inversion", "nnls", "tikhonov", "regulariz", "regularis", "alfa", "alpha", "rejilla", "grid", "laplace", "ajuste", "fit"];
    /// <summary>Whether a question is about how the inversion works (no spectrum region is needed to answer it).</summary>
    public static bool IsMethodQuestion(string question) => MethodWords.Any(w => question.Contains(w, StringComparison.OrdinalIgnoreCase));
}

public static partial class ReferenceGuidance
{
    /// <summary>
    /// Forms the fragment-id prefix and part of the fingerprint for the internal-reference
    /// guidance.
    /// </summary>
    public const string Kind = "original_reference_guidance";
    /// <summary>
    /// Shared by the three reference entries and hashed with them.
    /// </summary>
    private const string Source = "ResinDrareDex · guía de referencias internas / internal reference guide";
    /// <summary>
    /// Keywords such as "tms" also match inside "TTMS", and "residu" is a keyword here and in the
    /// convection set. As a result, one question can touch entries of several sets when those sets
    /// are searched by keyword.
    /// </summary>
    public static readonly GuidanceEntry[] Entries =
    [
        new("REF_internal", Source, "Referencia interna de difusión",
            "Una referencia interna (TTMS, TMS o el residuo del disolvente) comparte tubo, temperatura y viscosidad con la muestra. El cociente D_muestra/D_referencia corrige la viscosidad y la temperatura; la referencia debe estar identificada y no solapada.",
            "Internal diffusion reference",
            "An internal reference (TTMS, TMS or the solvent residual) shares tube, temperature and viscosity with the sample. The ratio D_sample/D_reference corrects viscosity and temperature; the reference must be identified and not overlapped.",
            ["referencia", "reference", "ttms", "tms", "patrón", "standard"]),
        new("REF_solvent", Source, "Residuo del disolvente como referencia",
            "El residuo no deuterado del disolvente es una referencia siempre presente, pero su D depende de la temperatura y del intercambio; compárelo con el valor bibliográfico a la misma temperatura antes de usarlo.",
            "Solvent residual as reference",
            "The non-deuterated solvent residual is an always-present reference, but its D depends on temperature and exchange; compare it with the literature value at the same temperature before using it.",
            ["disolvente", "solvent", "residu"]),
        new("REF_radius", Source, "Radio hidrodinámico con Stokes-Einstein",
            "Rh = kB·T/(6·π·η·D) supone una esfera en un continuo. Con una referencia de radio conocido, Rh_muestra = Rh_ref·D_ref/D_muestra evita conocer η; el resultado sigue siendo un radio equivalente, no una forma.",
            "Hydrodynamic radius with Stokes-Einstein",
            "Rh = kB·T/(6·π·η·D) assumes a sphere in a continuum. With a reference of known radius, Rh_sample = Rh_ref·D_ref/D_sample avoids knowing η; the result is still an equivalent radius, not a shape.",
            ["radio", "radius", "stokes", "einstein", "viscosi"]),
    ];
    /// <summary>
    /// Returns all reference entries in the requested language.
    /// </summary>
    public static AssistantDocument[] Documents(string language) => GuidanceSet.Documents(Entries, Kind, language);
    /// <summary>
    /// Computed once after Entries, from Kind and all three entries.
    /// </summary>
    public static string Sha256 { get; } = GuidanceSet.Sha256(Kind, Entries);
}

public static partial class ImpurityGuidance
{
    /// <summary>
    /// ImpurityReleasePolicy.DocumentaryOnly compares document kinds with this exact value.
    /// Renaming it changes which documents that check flags, as well as the fragment ids and the
    /// fingerprint.
    /// </summary>
    public const string Kind = "local_impurity_guidance";
    /// <summary>
    /// Shared by the three impurity entries and part of their hashed content.
    /// </summary>
    private const string Source = "Fulmer et al., Organometallics 29 (2010) 2176 · Gottlieb et al., J. Org. Chem. 62 (1997) 7512";
    /// <summary>
    /// These entries are the documents that ImpurityReleasePolicy treats as documentary only.
    /// </summary>
    public static readonly GuidanceEntry[] Entries =
    [
        new("IMPURITY_companions", Source, "Señales compañeras de una impureza",
            "Una impureza se reconoce por el conjunto de sus señales, no por un solo desplazamiento. Compruebe que las señales compañeras aparecen en su posición y con la proporción de integrales esperada, y que comparten el mismo D.",
            "Companion signals of an impurity",
            "An impurity is recognised by its whole set of signals, not by one shift. Check that the companion signals appear at their positions with the expected integral ratio, and that they share the same D.",
            ["impurez", "impurit", "compañer", "companion"]),
        new("IMPURITY_solvent", Source, "Disolventes residuales",
            "Los desplazamientos de disolventes residuales (acetona, acetato de etilo, diclorometano, hexano…) dependen del disolvente deuterado, la temperatura y la concentración. Use las tablas del mismo disolvente y núcleo; una coincidencia de ppm no confirma la identidad.",
            "Residual solvents",
            "Residual solvent shifts (acetone, ethyl acetate, dichloromethane, hexane…) depend on the deuterated solvent, temperature and concentration. Use the tables for the same solvent and nucleus; a ppm match does not confirm identity.",
            ["disolvente residual", "residual solvent", "acetona", "acetone", "acetato", "acetate", "hexano", "hexane"]),
        new("IMPURITY_water_grease", Source, "Agua y grasa",
            "El agua cambia de posición con la temperatura, el disolvente y los intercambios; la grasa de llaves y los plastificantes dan señales anchas alifáticas. Ambos difunden distinto de un polímero y suelen verse como bandas separadas en DOSY.",
            "Water and grease",
            "Water moves with temperature, solvent and exchange; stopcock grease and plasticisers give broad aliphatic signals. Both diffuse differently from a polymer and usually appear as separate bands in DOSY.",
            ["agua", "water", "grasa", "grease", "plastific"]),
    ];
    /// <summary>
    /// Returns all impurity entries in the requested language, each stamped with Kind, so every one
    /// of them is flagged by DocumentaryOnly.
    /// </summary>
    public static AssistantDocument[] Documents(string language) => GuidanceSet.Documents(Entries, Kind, language);
    /// <summary>
    /// Keyword retrieval over the impurity set; a blank or null question returns an empty array.
    /// Note that "residual solvent" matches as a whole phrase only, while "acetona" or "acetone"
    /// alone is enough to match.
    /// </summary>
    public static AssistantDocument[] Retrieve(string question, string language) => GuidanceSet.Retrieve(Entries, Kind, question, language);
    /// <summary>
    /// Computed once at type initialization from Kind and Entries.
    /// </summary>
    public static string Sha256 { get; } = GuidanceSet.Sha256(Kind, Entries);
}

/// <summary>The release decision for the impurity fine-tune: it failed its frozen gate, so impurity questions stay documentary.</summary>
public static class ImpurityReleasePolicy
{
    /// <summary>
    /// Because this is the constant false, DocumentaryOnly reduces to whether any document has
    /// ImpurityGuidance.Kind, and an empty sequence gives false. BeatrixRag.Search calls it with a
    /// single document per hit, so only the hits from the impurity set carry the warning.
    /// </summary>
    public static bool FineTunedWeightsApproved => false;
    /// <summary>Documents holding impurity guidance must not reach the rejected weights.</summary>
    public static bool DocumentaryOnly(IEnumerable<AssistantDocument> documents) =>
        !FineTunedWeightsApproved && documents.Any(d => d.Kind == ImpurityGuidance.Kind);
    /// <summary>
    /// The warning text that BeatrixRag.Search attaches to each flagged hit. Only the exact string
    /// "en" gets English; every other value gets Spanish.
    /// </summary>
    public static string Explanation(string language) => language == "en"
        ? "Beatrix · impurity catalogue · documentary only: the impurity fine-tune failed its release gate, so its weights are not used."
        : "Beatrix · catálogo de impurezas · sólo documental: el ajuste fino de impurezas no superó su control de publicación y sus pesos no se usan.";
}
