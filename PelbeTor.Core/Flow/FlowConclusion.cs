/*
 * FlowConclusion.From reduces a FlowDiagnosis to the few numbers a verdict needs: the percent
 * change of D across Δ, the diffusion-only D and the preferred model's D. The instance methods
 * turn those numbers, the detection and the reasons into Spanish or English texts. Clear (the
 * detection indicates no correction) and Conditional (D is conditionally estimable) decide which
 * text each method picks. FlowLabels maps model and reason codes to display names, passing unknown
 * codes through unchanged. FlowLabels.Decision builds a multi-line summary by calling From and
 * reusing Title.
 */
using System.Text.Json.Serialization;
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>
/// The reader-facing verdict for one diagnosed signal. It is stored in project files (reviews and
/// screening), so it keeps the numbers it was drawn from and renders its texts on demand in either
/// language.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record FlowConclusion(string Signal, double Ppm, bool IsReference, string DState, string PreferredModel, FlowDetection? Detection,
    double PercentChange, double DiffusionOnlyD, double PreferredD, string[] Reasons)
{
    /// <summary>
    /// Only the exact string "en" selects English; any other value, including "EN" or null, gets
    /// the Spanish text.
    /// </summary>
    static string L(string language, string es, string en) => language == "en" ? en : es;
    static CultureInfo C(string language) => UiText.CultureFor(language);

    /// <summary>
    /// A null Detection is not clear, so a signal without a detection falls through to the
    /// conditional or inconclusive texts.
    /// </summary>
    bool Clear => Detection?.NoCorrectionIndicated == true;
    bool Conditional => DState == "conditionally_estimable";

    public static FlowConclusion From(FlowDiagnosis d)
    {
        ArgumentNullException.ThrowIfNull(d);
        // The trend compares the shortest and the longest diffusion delay: convection makes the
        // apparent D grow with Δ, pure diffusion does not.
        var ramps = d.Ramps.Where(r => double.IsFinite(r.DReal) && r.DReal > 0 && double.IsFinite(r.DeltaMs)).OrderBy(r => r.DeltaMs).ToArray();
        // For example, valid ramps at Δ 20 ms with D 1.0 and Δ 100 ms with D 1.3 give (1.3 / 1.0 −
        // 1) · 100 = 30. The earlier filter keeps DReal positive, so the ratio never divides by
        // zero. NaN results when fewer than two ramps survive or when the shortest and longest
        // share one Δ.
        double change = ramps.Length >= 2 && ramps[^1].DeltaMs > ramps[0].DeltaMs ? (ramps[^1].DReal / ramps[0].DReal - 1) * 100 : double.NaN;
        // A missing model yields NaN, which CommonDStatus later renders as a dash.
        double dOnly = d.Models.FirstOrDefault(m => m.Model == "diffusion_only")?.D ?? double.NaN;
        double preferred = d.Models.FirstOrDefault(m => m.Model == d.PreferredModel)?.D ?? double.NaN;
        // A null Reasons is replaced by an empty array, so Limitations can always enumerate it.
        return new(d.Input.Label, d.Input.Ppm, d.Input.IsReference, d.DState, d.PreferredModel, d.Detection, change, dOnly, preferred, d.Reasons ?? []);
    }

    /// <summary>
    /// Models whose D may be compared: converged, not excluded, away from a parameter bound and
    /// with held-out ramps, i.e. both a fit and a prediction exist.
    /// </summary>
    public static FlowModelFit[] ModelsForDisplay(FlowDiagnosis d)
        => d.Models.Where(m => m.Converged && !m.Excluded && !m.AtBoundary && double.IsFinite(m.D) && m.LeaveOut.Length > 0).ToArray();

    /// <summary>
    /// Clear is checked first. Otherwise only the detection state "convection_supported" gives a
    /// convection title, split by Conditional. Any other state, or no detection, reads as
    /// inconclusive.
    /// </summary>
    public string Title(string language) => Clear
        ? L(language, "Sin convección que requiera corregir D", "No convection requiring correction of D")
        : Detection?.State == "convection_supported"
            ? Conditional ? L(language, "Convección compatible · D condicional al modelo", "Convection supported · D conditional on model")
                          : L(language, "Convección compatible · D no estimable", "Convection supported · D not estimable")
            : L(language, "Diagnóstico inconcluso · revisar límites", "Inconclusive diagnosis · review limitations");

    /// <summary>
    /// Conditional only matters once Clear is false, so a clear signal reports unchanged D even if
    /// its D state is conditional.
    /// </summary>
    public string Impact(string language) => Clear
        ? L(language, "D y masas sin cambios por flujo", "D and masses unchanged by flow")
        : Conditional ? L(language, "D aparente sesgado; corrección sólo condicional", "Apparent D biased; correction only conditional")
                      : L(language, "D aparente y masas pueden estar sesgados", "Apparent D and masses may be biased");

    public string Evidence(string language)
    {
        var lines = new List<string>();
        // The custom format forces a sign: 30 renders as "+30.0", −4 as "-4.0" and zero as "0.0",
        // using the decimal separator of the language's culture.
        lines.Add(double.IsFinite(PercentChange)
            ? L(language, "Cambio de D entre el Δ más corto y el más largo: ", "Change of D between shortest and longest Δ: ") + PercentChange.ToString("+0.0;-0.0;0.0", C(language)) + " %"
            : L(language, "Tendencia de D con Δ no disponible (se necesitan dos rampas válidas).", "D trend with Δ unavailable (two valid ramps needed)."));
        if (Detection is { } detection)
        {
            lines.Add(L(language, "Modelo nulo comparado: ", "Null model compared: ") + FlowLabels.Model(detection.NullModel, language));
            // The detection's own evidence lines are appended as stored, without translation.
            lines.AddRange(detection.Evidence);
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// A reference signal always gets the calibration advice, whatever its detection says.
    /// </summary>
    public string Recommendation(string language) => IsReference
        ? L(language, "Referencia interna: revise que supera sus propios controles antes de usarla para calibrar.", "Internal standard: check it passes its own checks before using it for calibration.")
        : Clear ? L(language, "Continúe con el análisis molecular; esto no valida por sí solo calibración, distribución ni masa.", "Continue the molecular analysis; this alone does not validate calibration, distribution or mass.")
        : L(language, "Mida un control sin convección de la misma preparación o resuelva los requisitos físicos antes de corregir.", "Measure a no-convection control of the same preparation or resolve the physical requirements before correcting.");

    public string Limitations(string language)
    {
        // Unknown reason codes show as the raw code. The fixed disclaimer is added after them, so
        // the text is never empty.
        var texts = Reasons.Select(r => FlowLabels.Reason(r, language)).ToList();
        texts.Add(L(language, "Un diagnóstico de flujo no valida el ruido, la calibración ni la masa molecular.", "A flow diagnosis does not validate noise, calibration or molecular mass."));
        return string.Join("\n", texts);
    }

    public string CommonDStatus(string language)
    {
        // A D is shown only when clear (diffusion-only D) or conditional (preferred model's D). In
        // every other case the result is a dash, even if fits exist. "G4" keeps four significant
        // digits, so 2.345678 becomes 2.346 with the culture's separator.
        double value = Clear ? DiffusionOnlyD : Conditional ? PreferredD : double.NaN;
        return double.IsFinite(value) ? value.ToString("G4", C(language)) : "—";
    }

    public string DecisionExplanation(string language) => Clear
        ? L(language, "Las rampas son coherentes con difusión sin flujo dentro del ruido.", "The ramps are consistent with diffusion without flow within noise.")
        : Title(language) + ". " + Impact(language) + ".";

    /// <summary>
    /// "0.####" drops trailing zeros: 7.26 prints as "7.26" and 3.0 as "3".
    /// </summary>
    public string Text(string language) => $"{Signal} · {Ppm.ToString("0.####", C(language))} ppm · {Title(language)}. {Impact(language)}. {Recommendation(language)}";

    /// <summary>One line over every signal, counting those that need attention.</summary>
    public static string Overview(IEnumerable<FlowConclusion> conclusions, string language)
    {
        // The input is materialised once so the count below does not enumerate it again.
        var all = conclusions.ToArray();
        if (all.Length == 0) return L(language, "Sin señales diagnosticadas", "No diagnosed signals");
        // For example, 5 signals with 3 clear give "2 of 5 signals need convection review"; if all
        // 5 are clear, the all-clear sentence is used.
        int clear = all.Count(c => c.Clear);
        return clear == all.Length
            ? L(language, $"{all.Length} señales sin convección que requiera corrección", $"{all.Length} signals without convection requiring correction")
            : L(language, $"{all.Length - clear} de {all.Length} señales requieren revisión de convección", $"{all.Length - clear} of {all.Length} signals need convection review");
    }
}

/// <summary>Display names of flow models, reasons and decisions.</summary>
public static class FlowLabels
{
    static string L(string language, string es, string en) => language == "en" ? en : es;

    /// <summary>
    /// Two codes share the symmetric label, an empty code shows as a dash, and any other code is
    /// returned unchanged.
    /// </summary>
    public static string Model(string model, string language) => model switch
    {
        "diffusion_only" => L(language, "Sólo difusión", "Diffusion only"),
        "common_distribution" => L(language, "Distribución común sin flujo", "Common no-flow distribution"),
        "uniform_flow" => L(language, "Flujo uniforme", "Uniform flow"),
        "symmetric_flow" or "convection_symmetric" => L(language, "Convección simétrica", "Symmetric convection"),
        "" => "—",
        _ => model
    };

    public static string Reason(string reason, string language) => reason switch
    {
        "random_noise_not_verified" => L(language, "El ruido no se ha podido tratar como aleatorio e independiente.", "Noise could not be treated as random and independent."),
        "complex_joint_review_pending" => L(language, "Falta la revisión conjunta de parte real e imaginaria.", "Joint review of real and imaginary parts is pending."),
        "structured_or_large_residuals" => L(language, "Residuos estructurados o grandes.", "Structured or large residuals."),
        "complex_residual_not_explained_by_symmetric_flow" => L(language, "El residuo complejo no se explica con flujo simétrico.", "The complex residual is not explained by symmetric flow."),
        "model_dependent_D" => L(language, "D depende del modelo elegido.", "D depends on the chosen model."),
        "competing_explanations_or_structured_residuals" => L(language, "Hay explicaciones alternativas o residuos estructurados.", "Competing explanations or structured residuals."),
        _ => reason
    };

    /// <summary>The decision for one signal: verdict, D state and the reasons behind it.</summary>
    public static string Decision(FlowDiagnosis d, string language)
    {
        // A conclusion is built here only to reuse its Title, so the decision heading matches the
        // other texts.
        var c = FlowConclusion.From(d);
        var state = d.DState switch
        {
            "conditionally_estimable" => L(language, "D estimable de forma condicional al modelo", "D conditionally estimable under the model"),
            "not_estimable" => L(language, "D no estimable con estos datos", "D not estimable from these data"),
            _ => d.DState
        };
        // Each reason follows on its own bulleted line after the preferred model; with no reasons,
        // nothing is added.
        return c.Title(language) + "\n" + state + "\n" + L(language, "Modelo preferido: ", "Preferred model: ") + Model(d.PreferredModel, language)
            + (d.Reasons.Length > 0 ? "\n" + string.Join("\n", d.Reasons.Select(r => "· " + Reason(r, language))) : "");
    }
}
