/*
 * Runs a convection check on a flow input and keeps a condensed record of it as evidence. The
 * service reads the study, analyzes it, and condenses the resulting audit into one state per
 * signal plus the list of source files read. Validate and VerifySources check a stored record
 * before use, and Summary and Text build Spanish or English messages from the signal states.
 */
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>The automatic convection check run before an analysis, condensed to one state per signal.</summary>
public sealed record AutomaticConvectionAssessment(string Schema, string Root, string ConfigurationKey, DateTimeOffset CreatedUtc,
    AutomaticConvectionSignal[] Signals, FlowSourceFile[] Sources)
{
    /// <summary>
    /// These are the only accepted states. From maps any other value, including a missing
    /// detection, to inconclusive, and Validate rejects anything else.
    /// </summary>
    static readonly string[] States = ["no_detectable_convection", "convection_supported", "inconclusive"];
    /// <summary>
    /// English is chosen only for exactly "en"; any other language code gets the Spanish text.
    /// </summary>
    static string L(string language, string es, string en) => language == "en" ? en : es;

    /// <summary>Condenses a diagnosis: each signal keeps the detection state, or inconclusive when none was reached.</summary>
    public static AutomaticConvectionAssessment From(FlowAudit audit) => new(
        audit.Schema, audit.Study.Request.DataRoot, audit.Study.ConfigurationKey, audit.CreatedUtc,
        audit.Diagnoses.Select(d => new AutomaticConvectionSignal(d.Input.Label, d.Input.Ppm, d.Input.IsReference,
            d.Detection?.State is { } s && States.Contains(s) ? s : "inconclusive", d.Reasons)).ToArray(),
        audit.Study.Files);

    /// <summary>Throws when the assessment is not usable as stored evidence.</summary>
    public void Validate()
    {
        // Only the current FlowAudit schema is accepted, so an assessment stored under another
        // schema has to be produced again.
        if (Schema != FlowAudit.CurrentSchema) throw new InvalidDataException("Convection assessment has an outdated schema: " + Schema);
        if (string.IsNullOrWhiteSpace(ConfigurationKey)) throw new InvalidDataException("Convection assessment has no configuration key.");
        if (Signals is null || Signals.Length == 0) throw new InvalidDataException("Convection assessment has no signals.");
        // NaN or infinite ppm values fail here, even though the signal record lets them round-trip
        // through JSON.
        if (Signals.Any(s => !double.IsFinite(s.Ppm) || !States.Contains(s.State))) throw new InvalidDataException("Convection assessment has an invalid signal.");
        if (Sources is null || Sources.Length == 0) throw new InvalidDataException("Convection assessment lists no source files.");
    }

    /// <summary>Throws unless every original file read is unchanged.</summary>
    public void VerifySources() => ConvectionDataService.VerifyFiles(Sources);

    public string Summary(string language)
    {
        // Reference signals are left out of every count, so samples.Length can be smaller than
        // Signals.Length.
        var samples = Signals.Where(s => !s.IsReference).ToArray();
        // Supported convection outranks inconclusive. For example, 4 samples with 1 supported and
        // 2 inconclusive report "1 of 4" as supported and never mention the inconclusive two. With
        // no sample signals at all, the last branch reports no detectable convection in 0 signals.
        int flagged = samples.Count(s => s.State == "convection_supported"), open = samples.Count(s => s.State == "inconclusive");
        return flagged > 0 ? L(language, $"Convección compatible en {flagged} de {samples.Length} señales de muestra; D aparente puede estar sesgado.", $"Convection supported in {flagged} of {samples.Length} sample signals; apparent D may be biased.")
             : open > 0 ? L(language, $"Comprobación de convección inconclusa en {open} de {samples.Length} señales de muestra.", $"Convection check inconclusive in {open} of {samples.Length} sample signals.")
             : L(language, $"Sin convección detectable en {samples.Length} señales de muestra.", $"No detectable convection in {samples.Length} sample signals.");
    }
}

/// <summary>
/// Lets NaN and infinity ppm values be written to and read from JSON.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record AutomaticConvectionSignal(string Label, double Ppm, bool IsReference, string State, string[] Reasons)
{
    /// <summary>
    /// Any state other than the two named ones falls to the not-decidable branch, which joins the
    /// reasons as translated by FlowLabels.
    /// </summary>
    public string Text(string language) => State switch
    {
        "no_detectable_convection" => language == "en" ? "Ramps consistent with diffusion without flow." : "Rampas coherentes con difusión sin flujo.",
        "convection_supported" => language == "en" ? "D grows with Δ or the echoes need a flow term." : "D crece con Δ o los ecos necesitan un término de flujo.",
        _ => (language == "en" ? "Not decidable: " : "No decidible: ") + string.Join("; ", Reasons.Select(r => FlowLabels.Reason(r, language)))
    };
}

public static class AutomaticConvectionAssessmentService
{
    /// <summary>Reads and diagnoses the ramps (joint fit) and condenses the audit.</summary>
    public static AutomaticConvectionAssessment Analyze(FlowInput input, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var study = ConvectionDataService.Read(input, progress, cancellationToken);
        // Analyze works on the study returned by Read, so the two calls must run in this order.
        var audit = ConvectionDataService.Analyze(study, true, progress, cancellationToken);
        return AutomaticConvectionAssessment.From(audit);
    }
}
