using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

public enum HelpSeverity { Guidance, Observation, Warning, Blocked }

/// <summary>One rule finding of the live help; ArticleId names the help article that explains it, Page the program page to open.</summary>
public sealed record HelpFinding(string Id, HelpSeverity Severity, string Title, string Evidence, string Interpretation, string NextStep, string ArticleId, int? Page = null);

/// <summary>Read-only picture of the program state that help and advice rules read (copies, never the live objects).</summary>
public sealed record ScientificHelpContext
{
    public SampleConfiguration Sample { get; init; } = new();
    public AnalysisSettings Settings { get; init; } = new();
    public string Identity { get; init; } = "";
    public int CurrentPageIndex { get; init; }
    public bool Busy { get; init; }
    public bool HasSpectrum { get; init; }
    public int? SpectrumExperiment { get; init; }
    public double? CursorPpm { get; init; }
    public double? CursorIntensity { get; init; }
    public NumericExperimentInfo[] Acquisitions { get; init; } = [];
    public ResultBundle? Results { get; init; }
    public string? ResultIdentity { get; init; }
    public bool ResultMatchesConfiguration { get; init; }
    public int SelectedResultIndex { get; init; } = -1;
    public string? ConvectionSummary { get; init; }
    public string[] ConvectionDetectionStates { get; init; } = [];
    public ScientificReviewRecord[] ScientificReviews { get; init; } = [];
    public ScientificReviewApplication[] ScientificReviewApplications { get; init; } = [];
    public string? ScientificOriginalContentHash { get; init; }
}

public static class ScientificHelpEngine
{
    /// <summary>The persisted-artefact serializer: snapshots, configuration keys and saved recipes spell values the same way.</summary>
    public static JsonSerializerOptions SnapshotOptions => JsonDefaults.Options;

    /// <summary>A deep, detached copy through JSON, so later edits of the live object cannot change what was captured.</summary>
    public static T Snapshot<T>(T value) =>
        value is null ? value : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, SnapshotOptions), SnapshotOptions)!;

    /// <summary>Fingerprint of the calculation instructions: equal keys mean a result was computed with this configuration.</summary>
    public static string ConfigurationKey(SampleConfiguration sample, AnalysisSettings settings) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(sample, SnapshotOptions) + "\n" + JsonSerializer.Serialize(settings, SnapshotOptions))));

    // Acquisitions of one ramp whose recorded temperatures differ by more than this are reported:
    // the spectrometer's TE wanders by tenths of a kelvin between experiments, which is not a change
    // of conditions (a program tolerance, not a literature figure).
    private const double TemperatureToleranceK = 0.5;
    // Solvents the convection guidance names as the most exposed (ConvectionGuidance "convection").
    private static readonly string[] LowViscositySolvents = ["CDCl3", "Acetone", "Aceton", "MeOD", "CD3OD", "Methanol"];

    /// <summary>
    /// The live-help rules over a snapshot of the program state, most severe first. Pure and cheap:
    /// it reads only the context (no files beyond the data-folder check of the pre-flight).
    /// </summary>
    public static IReadOnlyList<HelpFinding> Evaluate(ScientificHelpContext context, string language)
    {
        string T(string es, string en) => language == "en" ? en : es;
        if (context.Busy)
            return [new("busy", HelpSeverity.Guidance, T("Cálculo en curso", "Calculation running"),
                T("El programa está calculando.", "The program is calculating."),
                T("La configuración no se evalúa mientras corre un cálculo.", "The configuration is not evaluated while a calculation runs."),
                T("Espere a que termine para revisar la ayuda.", "Wait for it to finish before reviewing the help."), "data")];

        var findings = new List<HelpFinding>();
        var sample = context.Sample;
        try { AnalysisRunner.Validate(new AnalysisProject { Sample = sample, Settings = context.Settings }); }
        catch (InvalidOperationException error)
        {
            // The same order of checks as the pre-flight: data, then signals, then the grid.
            bool data = string.IsNullOrWhiteSpace(sample.DataRoot) || !Directory.Exists(sample.DataRoot) || sample.ProcessNumber < 1 || error.InnerException is FormatException;
            bool peaks = !data && (!string.IsNullOrWhiteSpace(sample.SelectionMappingError) || !sample.Peaks.Any(p => p.Enabled));
            var (article, page) = data ? ("data", 0) : peaks ? ("peaks", 1) : ("inversion", 3);
            findings.Add(new("validation", HelpSeverity.Blocked, T("El cálculo no puede empezar", "The calculation cannot start"), error.Message,
                T("La comprobación previa rechaza la configuración actual.", "The pre-flight check rejects the current configuration."),
                T("Corrija lo indicado en la página señalada.", "Fix what is reported on the page shown."), article, page));
        }

        string warnings = InversionGuidance.Warnings(context.Settings, sample.Peaks.Count(p => p.Enabled), language);
        // One finding per warning line, numbered so each keeps its own id (rule tips are remembered by id).
        foreach (var (line, n) in warnings.Split('\n').Where(l => l.StartsWith("• ", StringComparison.Ordinal)).Select((l, n) => (l, n)))
            findings.Add(new("inversion-warning-" + (n + 1), HelpSeverity.Warning, T("Aviso del método de inversión", "Inversion method warning"), line[2..],
                T("Método: ", "Method: ") + context.Settings.InversionMethod,
                T("Revise el método y sus parámetros antes de calcular.", "Review the method and its settings before calculating."), "inversion", 3));

        var acquisitions = context.Acquisitions;
        var temperatures = acquisitions.Where(a => a.TemperatureK is { } t && double.IsFinite(t)).Select(a => a.TemperatureK!.Value).ToArray();
        if (temperatures.Length > 1 && temperatures.Max() - temperatures.Min() > TemperatureToleranceK)
            findings.Add(new("acquisition-temperature", HelpSeverity.Warning, T("Las adquisiciones difieren en temperatura", "The acquisitions differ in temperature"),
                string.Join(", ", acquisitions.Where(a => a.TemperatureK is not null).Select(a => $"{a.Number}: {a.TemperatureK!.Value.ToString("0.##", UiText.CultureFor(language))} K")),
                T("D depende de T/η: una rampa con temperaturas distintas mezcla condiciones.", "D depends on T/η: a ramp with different temperatures mixes conditions."),
                T("Use experimentos medidos a la misma temperatura.", "Use experiments measured at the same temperature."), "temperature", 0));
        void Disagreement(string id, Func<NumericExperimentInfo, string> read, string es, string en)
        {
            var values = acquisitions.Select(read).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (values.Length > 1)
                findings.Add(new(id, HelpSeverity.Warning, T(es, en), string.Join(", ", values),
                    T("Una rampa debe medirse en las mismas condiciones.", "A ramp must be measured under the same conditions."),
                    T("Revise la lista de experimentos de la rampa.", "Review the ramp's experiment list."), "data", 0));
        }
        Disagreement("acquisition-solvent", a => a.Solvent.Trim(), "Las adquisiciones difieren en disolvente", "The acquisitions differ in solvent");
        Disagreement("acquisition-nucleus", a => a.ObservedNucleus.Trim(), "Las adquisiciones difieren en núcleo", "The acquisitions differ in nucleus");

        if (!sample.References.Any(r => r.Enabled) && sample.NoInternalReferenceDecision is null)
            findings.Add(new("no-reference", HelpSeverity.Observation, T("Sin referencia interna", "No internal reference"),
                T("No hay ninguna referencia activa ni una decisión registrada sin referencia.", "No reference is enabled and no decision without a reference is recorded."),
                T("Sin referencia, los D de tubos distintos no son comparables directamente.", "Without a reference, D values of different tubes are not directly comparable."),
                T("Active una referencia o registre la decisión de trabajar sin ella.", "Enable a reference or record the decision to work without one."), "reference", 2));

        var deltas = acquisitions.Where(a => a.DiffusionTimeS is { } d && double.IsFinite(d)).Select(a => Math.Round(a.DiffusionTimeS!.Value, 6)).Distinct().ToArray();
        var solvent = acquisitions.Select(a => a.Solvent.Trim()).FirstOrDefault(s => s.Length > 0) ?? "";
        if (context.ConvectionSummary is { Length: > 0 } summary)
            findings.Add(new("convection-diagnosis", HelpSeverity.Observation, T("Diagnóstico de convección", "Convection diagnosis"), summary,
                T("El diagnóstico es de sólo lectura y no cambia D.", "The diagnosis is read-only and does not change D."),
                T("Revise movimiento, D y distribución por separado.", "Review motion, D and distribution separately."), "convection"));
        else if (deltas.Length == 1 && LowViscositySolvents.Any(s => solvent.StartsWith(s, StringComparison.OrdinalIgnoreCase)))
            findings.Add(new("convection-single-delta", HelpSeverity.Observation, T("Convección no comprobable", "Convection cannot be checked"),
                T($"Disolvente {solvent} con un único Δ.", $"Solvent {solvent} with a single Δ."),
                T("En disolventes poco viscosos la convección aumenta el D aparente; con un solo Δ no puede separarse de la difusión.", "In low-viscosity solvents convection raises the apparent D; with a single Δ it cannot be separated from diffusion."),
                T("Mida un segundo Δ o use una secuencia compensada.", "Measure a second Δ or use a compensated sequence."), "convection"));

        if (context.Results is not null && !context.ResultMatchesConfiguration)
            findings.Add(new("result-stale", HelpSeverity.Warning, T("El resultado no corresponde a la configuración", "The result does not match the configuration"),
                context.ResultIdentity ?? "",
                T("Los datos, las señales o los ajustes cambiaron desde el cálculo.", "Data, signals or settings changed since the calculation."),
                T("Recalcule antes de interpretar o informar.", "Recalculate before interpreting or reporting."), "result-validity", 4));

        if (!context.HasSpectrum)
            findings.Add(new("no-spectrum", HelpSeverity.Guidance, T("Sin espectro de la rampa", "No ramp spectrum"),
                T("No se muestra un espectro procesado de esta rampa.", "No processed spectrum of this ramp is shown."),
                T("Las señales se eligen sobre el espectro.", "Signals are chosen on the spectrum."),
                T("Abra un experimento de la rampa con su procesado 1r.", "Open an experiment of the ramp with its processed 1r."), "spectrum", 1));

        return findings.OrderByDescending(f => f.Severity).ToArray();
    }
}

/// <summary>Rule advice shown proactively: only the findings that need attention, keyed to the context they were computed for.</summary>
public static class ProactiveAdvice
{
    public static IReadOnlyList<HelpFinding> Findings(ScientificHelpContext context, string language) =>
        ScientificHelpEngine.Evaluate(context, language).Where(f => f.Severity is HelpSeverity.Blocked or HelpSeverity.Warning).ToArray();

    /// <summary>Changes whenever anything the advice depends on changes (configuration, page, spectrum, results, language).</summary>
    public static string ContextKey(ScientificHelpContext context, string language, long spectrumRevision, long resultRevision) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            configuration = ScientificHelpEngine.ConfigurationKey(context.Sample, context.Settings),
            context.Identity, context.CurrentPageIndex, context.HasSpectrum, context.SpectrumExperiment, context.CursorPpm,
            context.ResultIdentity, context.ResultMatchesConfiguration, context.SelectedResultIndex, context.ConvectionSummary,
            language, spectrumRevision, resultRevision
        }, ScientificHelpEngine.SnapshotOptions)));
}

/// <summary>A candidate question prepared for the assistant from the current spectrum focus.</summary>
public sealed record ProactiveAdvicePlan(AssistantInput Input, double? FocusPpm);
