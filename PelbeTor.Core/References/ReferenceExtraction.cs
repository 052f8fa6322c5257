using System.IO;
using System.Globalization;
using System.Text.Json.Nodes;

namespace PelbeTor.Core;

/// <summary>
/// The declared reference window: signed mean of original points within ±HalfWidthPpm of CenterPpm.
/// It carries either an automatic point-selection policy or a confirmed manual mask, never both.
/// </summary>
public sealed record ReferenceExtractionSpec
{
    public double CenterPpm { get; init; }
    public double HalfWidthPpm { get; init; } = 0.02;
    public ReferencePointSelectionPolicy? PointSelection { get; init; }
    public ReferenceManualSelectionDecision? ManualSelection { get; init; }

    /// <summary>
    /// Each way of choosing points is its own protocol, so changing it changes the footprint: v1 all
    /// levels, v2 automatic admissible levels, v3 confirmed manual mask.
    /// </summary>
    public string Protocol => ManualSelection is not null ? "prime-window-signed-mean.v3"
        : PointSelection is not null ? "prime-window-signed-mean.v2" : "prime-window-signed-mean.v1";

    public void Validate()
    {
        if (!double.IsFinite(CenterPpm))
            throw new InvalidOperationException(ReferenceText.Pick("El centro de la ventana no es finito.", "The window centre is not finite."));
        if (!double.IsFinite(HalfWidthPpm) || HalfWidthPpm <= 0 || HalfWidthPpm > 1)
            throw new InvalidOperationException(ReferenceText.Pick("La semianchura debe ser mayor que 0 y como máximo 1 ppm.", "The half-width must be greater than 0 and at most 1 ppm."));
        if (PointSelection is not null && ManualSelection is not null)
            throw new InvalidOperationException(ReferenceText.Pick("Una ventana lleva selección automática o manual, no ambas.", "A window carries automatic or manual selection, not both."));
        PointSelection?.Validate();
        ManualSelection?.Validate();
        // The manual mask was reviewed on one window; it cannot move to another.
        if (ManualSelection is { } manual && (manual.Evidence.CenterPpm != CenterPpm || manual.Evidence.HalfWidthPpm != HalfWidthPpm))
            throw new InvalidOperationException(ReferenceText.Pick("La selección manual pertenece a otra ventana.", "The manual selection belongs to another window."));
    }
}

/// <summary>
/// Limits of the admissible-level rule. The defaults are the ones the screens state: stop at the first
/// level under 2 % of the initial signal, at least four levels, R² ≥ 0.98 and at least 10 % decay
/// across the retained b range (002 warns below both).
/// </summary>
public sealed record ReferencePointSelectionPolicy
{
    public string Version { get; init; } = "reference-point-selection.v1";
    public int MinimumLevels { get; init; } = 4;
    public double MinimumRelativeSignal { get; init; } = 0.02;
    public double MinimumRSquared { get; init; } = 0.98;
    public double MinimumAttenuationFraction { get; init; } = 0.10;

    public void Validate()
    {
        if (MinimumLevels < 3 || !(MinimumRelativeSignal is > 0 and < 1) || !(MinimumRSquared is > 0 and <= 1) || !(MinimumAttenuationFraction is >= 0 and < 1))
            throw new InvalidOperationException(ReferenceText.Pick("La política de selección de puntos no es válida.", "The point-selection policy is invalid."));
    }
}

/// <summary>Outcome of the automatic admissible-level selection, with both fits and every exclusion.</summary>
public sealed record ReferencePointSelectionEvidence
{
    public ReferencePointSelectionPolicy Policy { get; init; } = new();
    public int[] Experiments { get; init; } = [];
    public bool[] Used { get; init; } = [];
    public string[] Exclusions { get; init; } = [];
    public ReferenceWindowFit? FullFit { get; init; }
    public ReferenceWindowFit? SelectedFit { get; init; }
    public bool Accepted { get; init; }
    public string[] Findings { get; init; } = [];
}

/// <summary>A manual mask assessed against the unchanged guards of its policy.</summary>
public sealed record ReferenceManualPointSelectionEvidence
{
    public ReferencePointSelectionPolicy Policy { get; init; } = new();
    public double CenterPpm { get; init; }
    public double HalfWidthPpm { get; init; }
    public int[] Experiments { get; init; } = [];
    public bool[] Used { get; init; } = [];
    public string[] Exclusions { get; init; } = [];
    public ReferenceWindowFit? FullFit { get; init; }
    public ReferenceWindowFit? SelectedFit { get; init; }
    public bool Accepted { get; init; }
    public string[] Findings { get; init; } = [];
    public string Note { get; init; } = "";
    public ReferenceInputHash[] Inputs { get; init; } = [];

    public string Describe(string language)
    {
        bool en = language == "en";
        var used = Used.Count(u => u);
        var text = (en ? "Manual selection: " : "Selección manual: ") + $"N={used}/{Experiments.Length}"
            + (SelectedFit is { } fit ? $" · D={fit.DiffusionE9.ToString("G6", UiText.CultureFor(language))} ×10⁻⁹ m²/s · R²={fit.R2.ToString("0.00000", UiText.CultureFor(language))}" : "")
            + " · " + (Accepted ? (en ? "passes the unchanged guards" : "supera los controles sin cambiarlos") : (en ? "requires review" : "requiere revisión"));
        return Findings.Length == 0 ? text : text + "\n" + string.Join("\n", Findings);
    }
}

/// <summary>Draft of a manual mask: which acquisitions the admissible rule would keep.</summary>
public sealed record ReferenceManualPointSelectionSeed(bool[] Used);

/// <summary>The confirmed manual mask, bound to its evidence by a SHA-256 so any edit is detected.</summary>
public sealed record ReferenceManualSelectionDecision
{
    public ReferenceManualPointSelectionEvidence Evidence { get; init; } = new();
    public string DecisionSha256 { get; init; } = "";

    public static ReferenceManualSelectionDecision Create(ReferenceManualPointSelectionEvidence evidence) =>
        new() { Evidence = evidence, DecisionSha256 = ReferenceHashing.Json(evidence) };

    public void Validate()
    {
        if (Evidence.Experiments.Length == 0 || Evidence.Used.Length != Evidence.Experiments.Length || !Evidence.Used.Any(u => u))
            throw new InvalidOperationException(ReferenceText.Pick("La selección manual está vacía o incompleta.", "The manual selection is empty or incomplete."));
        if (!ReferenceHashing.Json(Evidence).Equals(DecisionSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(ReferenceText.Pick("La selección manual cambió después de confirmarse.", "The manual selection changed after confirmation."));
    }
}

/// <summary>Manual point review: the proposal, the assessment of a chosen mask, and the shared rules.</summary>
public static class ReferenceManualPointSelection
{
    /// <summary>The admissible prefix under the window's own policy, as the starting mask.</summary>
    public static ReferenceManualPointSelectionSeed Propose(ReferenceAttenuationReviewData data, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return new(AdmissiblePrefix(data, data.Spec.PointSelection ?? new ReferencePointSelectionPolicy()));
    }

    /// <summary>Assesses the acquisitions the user kept with the same guards as the automatic rule.</summary>
    public static ReferenceManualPointSelectionEvidence Assess(ReferenceAttenuationReviewData data, int[] experiments, string note, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (experiments.Any(e => !data.Experiments.Contains(e)))
            throw new InvalidOperationException(ReferenceText.Pick("La selección nombra adquisiciones de otra rampa.", "The selection names acquisitions of another ramp."));
        var policy = data.Spec.PointSelection ?? new ReferencePointSelectionPolicy();
        var used = data.Experiments.Select(experiments.Contains).ToArray();
        var selected = FitRows(data, used);
        var findings = Guards(data, used, selected, policy);
        return new ReferenceManualPointSelectionEvidence
        {
            Policy = policy, CenterPpm = data.Spec.CenterPpm, HalfWidthPpm = data.Spec.HalfWidthPpm,
            Experiments = data.Experiments, Used = used,
            Exclusions = data.Experiments.Where((_, i) => !used[i]).Select(e => ReferenceText.Pick($"exp. {e}: excluido manualmente", $"exp. {e}: manually excluded")).ToArray(),
            FullFit = FitRows(data, Enumerable.Repeat(true, used.Length).ToArray()), SelectedFit = selected,
            Accepted = findings.Length == 0, Findings = findings, Note = note ?? "", Inputs = data.Inputs
        };
    }

    /// <summary>
    /// Levels in increasing b up to the first one that is nonpositive or under MinimumRelativeSignal of
    /// the first level; everything after that crossing is excluded, so R² is never improved by
    /// picking points out of the middle.
    /// </summary>
    internal static bool[] AdmissiblePrefix(ReferenceAttenuationReviewData data, ReferencePointSelectionPolicy policy)
    {
        var order = Enumerable.Range(0, data.Signals.Length).OrderBy(i => data.BValues[i]).ToArray();
        var used = new bool[data.Signals.Length];
        if (order.Length == 0) return used;
        double initial = data.Signals[order[0]];
        if (!(initial > 0)) return used;
        foreach (var i in order)
        {
            if (!(data.Signals[i] > 0) || data.Signals[i] < policy.MinimumRelativeSignal * initial) break;
            used[i] = true;
        }
        return used;
    }

    internal static string[] ExclusionReasons(ReferenceAttenuationReviewData data, bool[] used) =>
        data.Experiments.Where((_, i) => !used[i]).Select(e => ReferenceText.Pick(
            $"exp. {e}: tras el primer nivel no positivo o por debajo del umbral relativo",
            $"exp. {e}: after the first nonpositive or below-threshold level")).ToArray();

    /// <summary>Single-exponential fit of the used levels through 002 (<c>Calibration.Fit</c>); null when 002 finds it uninformative.</summary>
    internal static ReferenceWindowFit? FitRows(ReferenceAttenuationReviewData data, bool[] used)
    {
        var b = data.BValues.Where((_, i) => used[i]).ToArray();
        var y = data.Signals.Where((_, i) => used[i]).ToArray();
        if (b.Length < 3 || b.Distinct().Count() < 2) return null;
        try
        {
            var r = DiffusionInversion.Calibration.Fit(new JsonObject
            {
                ["b"] = new JsonArray(b.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray()),
                ["signal"] = new JsonArray(y.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray()),
                ["method"] = "signal_nonlinear"
            });
            return new ReferenceWindowFit
            {
                Count = b.Length,
                DiffusionE9 = r["diffusion_m2_s"]!.GetValue<double>() * 1e9,
                StandardErrorE9 = r["se_diffusion_m2_s"]!.GetValue<double>() * 1e9,
                Amplitude = r["amplitude"]!.GetValue<double>(),
                R2 = r["r2_signal"]?.GetValue<double>() ?? double.NaN,
                AttenuationFraction = r["attenuation_fraction"]!.GetValue<double>(),
                Warnings = r["warnings"]!.AsArray().Select(w => w!.GetValue<string>()).ToArray()
            };
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>The operational guards; an empty result means the levels are admissible.</summary>
    internal static string[] Guards(ReferenceAttenuationReviewData data, bool[] used, ReferenceWindowFit? fit, ReferencePointSelectionPolicy policy)
    {
        var findings = new List<string>();
        int n = used.Count(u => u);
        int distinct = data.BValues.Where((_, i) => used[i]).Distinct().Count();
        if (distinct < policy.MinimumLevels)
            findings.Add(ReferenceText.Pick($"Sólo {distinct} niveles distintos; se exigen {policy.MinimumLevels}.", $"Only {distinct} distinct levels; {policy.MinimumLevels} are required."));
        if (fit is null)
        {
            findings.Add(ReferenceText.Pick("El ajuste no es informativo o no decae.", "The fit is uninformative or does not decay."));
            return findings.ToArray();
        }
        if (!(fit.R2 >= policy.MinimumRSquared))
            findings.Add(ReferenceText.Pick($"R² = {fit.R2.ToString("0.00000", UiText.Culture)} < {policy.MinimumRSquared.ToString("0.00", UiText.Culture)}.", $"R² = {fit.R2.ToString("0.00000", UiText.Culture)} < {policy.MinimumRSquared.ToString("0.00", UiText.Culture)}."));
        if (fit.AttenuationFraction < policy.MinimumAttenuationFraction)
            findings.Add(ReferenceText.Pick("La atenuación cubierta por los niveles es demasiado corta.", "The attenuation covered by the levels is too short."));
        if (fit.Warnings.Contains("FIT_AT_UPPER_BOUND"))
            findings.Add(ReferenceText.Pick("El ajuste toca el límite superior de D.", "The fit reaches the upper D bound."));
        return findings.ToArray();
    }
}

/// <summary>Report text of an automatic point selection.</summary>
public static class ReferencePointSelectionReporting
{
    public static string Describe(ReferencePointSelectionEvidence evidence, bool english)
    {
        var culture = UiText.CultureFor(english ? "en" : "es");
        string Fit(ReferenceWindowFit? f) => f is null ? "—" : $"D={f.DiffusionE9.ToString("G6", culture)} ×10⁻⁹ m²/s, R²={f.R2.ToString("0.00000", culture)}, n={f.Count}";
        var text = (english ? "Point selection " : "Selección de puntos ") + evidence.Policy.Version
            + $": N={evidence.Used.Count(u => u)}/{evidence.Experiments.Length} · "
            + (evidence.Accepted ? (english ? "admissible" : "admisible") : (english ? "requires review" : "requiere revisión"))
            + (english ? "\nFull fit: " : "\nAjuste completo: ") + Fit(evidence.FullFit)
            + (english ? "\nSelected fit: " : "\nAjuste seleccionado: ") + Fit(evidence.SelectedFit);
        var lines = evidence.Exclusions.Concat(evidence.Findings).ToArray();
        return lines.Length == 0 ? text : text + "\n" + string.Join("\n", lines);
    }
}
