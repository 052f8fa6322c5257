using System.Linq;
using System.Text.Json;
using PelbeTor.App.ViewModels;
using PelbeTor.Core;
using Models = PelbeTor.Core;

namespace PelbeTor.App.Infrastructure;

/// <summary>Explicit-execution contract evidence taken on the dispatcher.</summary>
public static class ScientificConfigurationGuard
{
  /// <summary>
  /// Paths and the calibration-origin marker are excluded so that moving folders or changing where
  /// the calibration came from never shows up as a scientific change; the lookup ignores case.
  /// </summary>
  static readonly HashSet<string> NonScientific = new(StringComparer.OrdinalIgnoreCase)
  { "matlabExecutable", "projectRoot", "outputRoot", "molecularCalibrationOrigin" };

  /// <summary>The scientific subset of the current AnalysisSettings (snapshot round-trip).</summary>
  public static IReadOnlyDictionary<string, string> Capture(AnalysisSettings settings)
  {
    // Going through the same snapshot serializer fixes property names and value spelling, so two
    // captures of equal settings compare equal as raw JSON text.
    using var doc = JsonDocument.Parse(JsonSerializer.Serialize(settings, ScientificHelpEngine.SnapshotOptions));
    // Ordinal ordering and ordinal keys keep the capture deterministic across cultures; a key
    // present on only one side later shows as a change to or from "—".
    return doc.RootElement.EnumerateObject()
      .Where(p => !NonScientific.Contains(p.Name))
      .OrderBy(p => p.Name, StringComparer.Ordinal)
      .ToDictionary(p => p.Name, p => p.Value.GetRawText(), StringComparer.Ordinal);
  }

  /// <summary>Explicit “What changed” lines. Never covers passive route materialization.</summary>
  public static string[] Changes(
    IReadOnlyDictionary<string, string> before,
    AnalysisSettings after,
    string language) => Changes(before, Capture(after), language);

  /// <summary>Scientific keys that differ between a captured explicit-execution baseline
  /// and an already captured explicit-execution state. The route-materialization identity
  /// (constructive origin, authority, sample scalars, route signatures) never appears here:
  /// passively opening or reconciling the route must not mint a scientific delta.</summary>
  public static string[] Changes(
    IReadOnlyDictionary<string, string> before,
    IReadOnlyDictionary<string, string> current,
    string language)
    => before.Keys.Concat(current.Keys).Distinct(StringComparer.Ordinal)
      .OrderBy(k => k, StringComparer.Ordinal)
      .Where(k => before.GetValueOrDefault(k) != current.GetValueOrDefault(k))
      .Select(k => $"{Label(k, language)}: {Display(before.GetValueOrDefault(k), language)} → {Display(current.GetValueOrDefault(k), language)}")
      .ToArray();

  /// <summary>Deterministic scientific capture of the reproducible sample and resin-input
  /// pairing, computed on the dispatcher from the identical source values Save preserves.
  /// It omits the cached mean signals: those are a projection of the same selection and
  /// input, so excluding them keeps What-changed exactly the mathematical incidence while a
  /// changed peak/resin/sample value still remains visible.</summary>
  public static IReadOnlyDictionary<string, string> CaptureInputs(
    SampleConfiguration sample, IEnumerable<PeakSelection> peaks,
    IEnumerable<Models.ReferenceSelection> references)
  {
    // Disabled peaks and standards are dropped before numbering, so disabling the first of three
    // signals renames the remaining two to signal1 and signal2 and reports them as changed.
    var enabled = peaks.Where(p => p.Enabled).ToArray();
    var standards = references.Where(r => r.Enabled).ToArray();
    var values = new Dictionary<string, object?>
    {
      ["dataRoot"] = sample.DataRoot,
      ["experimentExpression"] = sample.ExperimentExpression,
      ["pdata"] = sample.ProcessNumber,
      ["soluteMassMg"] = sample.SoluteMassMg,
      ["solventMassMg"] = sample.SolventMassMg,
      ["encoding"] = sample.GradientInput,
      ["enabledPeakCount"] = enabled.Length,
      ["enabledReferenceCount"] = standards.Length,
      ["monitoredPpm"] = enabled.Select(p => p.Ppm).ToArray()
    };
    // Numbering is 1-based and follows enumeration order, so reordering the enabled peaks alone
    // produces a difference even with identical values.
    for (var i = 0; i < enabled.Length; i++)
    {
      var p = enabled[i];
      values["signal" + (i + 1)] = new { p.Label, p.Ppm, p.SpectrumIndex, p.ResponseBasis, p.ResinRole, p.IncludedInResinSummary };
    }

    for (var i = 0; i < standards.Length; i++)
    {
      var r = standards[i];
      values["standard" + (i + 1)] = new { r.Label, r.Ppm, r.SpectrumIndex, r.KnownRadiusAngstrom, r.IsPrimary };
      // Extraction and review are kept as separate keys so a change in either one is listed on its
      // own line rather than inside one long standard entry.
      values["standard" + (i + 1) + "Extraction"] = r.Extraction;
      values["standard" + (i + 1) + "Review"] = r.Review;
    }
    // Each value is stored as its serialized JSON text, so comparison is exact text equality with
    // the same options used for settings.
    return values.ToDictionary(p => p.Key, p => JsonSerializer.Serialize(p.Value, ScientificHelpEngine.SnapshotOptions), StringComparer.Ordinal);
  }

  /// <summary>True when exiting molecular calibration would retire an explicit concentration
  /// choice (the executable gate), exactly the effect the Exit alert discloses.</summary>
  public static bool WouldMigrateConcentration(AnalysisSettings settings)
  {
    // The check runs on a snapshot copy so the live settings are left untouched; it reports true
    // if either the resolved model or the correction flag would change.
    var after = ScientificHelpEngine.Snapshot(settings);
    MolecularCalibration.UseCurrentConcentrationSystem(after);
    return MolecularCalibration.Resolve(after) != MolecularCalibration.Resolve(settings)
           || after.ApplyConcentrationCorrection != settings.ApplyConcentrationCorrection;
  }

  /// <summary>
  /// Builds a one-line inversion summary joined by " · ": model, concentration switch,
  /// engine/method, bins, range, regularization.
  /// </summary>
  public static string Recipe(AnalysisSettings settings, string language)
  {
    // Culture-fixed numeric spelling: the container prefix is one code path under two UI
    // languages, and the language is decided by `language` alone, not the process culture.
    string L(string es, string en) => language == "es" ? es : en;
    // "G8" keeps at most eight significant digits, and the culture follows the language argument
    // only, so Spanish gets a decimal comma, for example 0,0001 versus 0.0001.
    string N(double value) => value.ToString("G8", System.Globalization.CultureInfo.GetCultureInfo(language == "es" ? "es-ES" : "en-GB"));
    var range = settings.InversionAxisMode == "kernel"
      ? $"{L("núcleo ", "kernel ")}{N(settings.MinimumKernelCoefficient)}…{N(settings.MaximumKernelCoefficient)}"
      : $"{(settings.SupportPolicy is null ? L("D corregida ", "corrected D ") : L("D medida ", "measured D "))}{N(settings.MinimumDiffusion)}…{N(settings.MaximumDiffusion)} ×10⁻⁹ m²/s";
    // Automatic support overrides the kernel or fixed-range text, and then the minimum and maximum
    // diffusion are shown as the seed range.
    if (settings.AutomaticSupport is not null)
      range = L("D medida automática por rampa · base ", "automatic measured D per ramp · seed ") +
              $"{N(settings.MinimumDiffusion)}…{N(settings.MaximumDiffusion)} ×10⁻⁹ m²/s";

    // The auxiliary α and termination-factor terms are emitted strictly in their own
    // domain: a MEM recipe that presented trainTerminationFactor as governed state would
    // falsify the inversion being reported.
    var regularization = InversionSettings.UsesTrain(settings)
      ? $"TRAIn α = termFac {N(settings.TrainTerminationFactor)}"
      : $"α: {settings.AlphaMode} / {N(settings.RegularizationAlpha)}";

    return $"{MolecularCalibration.Resolve(settings)} · " +
           $"{L("concentración ", "concentration ")}{(settings.ApplyConcentrationCorrection ? L("activada", "ON") : L("desactivada", "OFF"))} · " +
           $"{settings.InversionEngine}/{settings.InversionMethod} · {settings.GridSize} bins ({settings.GridSpacing}) · {range} · {regularization}";
  }

  /// <summary>
  /// Values longer than 150 characters are cut to 147 plus an ellipsis, which keeps each line
  /// within 148 characters; surrounding JSON quotes are removed only for display.
  /// </summary>
  static string Display(string? value, string language) => value switch
  {
    null => "—",
    "true" => language == "es" ? "sí" : "yes",
    "false" => language == "es" ? "no" : "no",
    { Length: > 150 } => value[..147] + "…",
    _ => value.Trim('"')
  };

  /// <summary>
  /// Keys without a translation fall back to the raw JSON name in both languages.
  /// </summary>
  static string Label(string key, string language) => key switch
  {
    "molecularCalibration" => language == "es" ? "Modelo molecular" : "Molecular model",
    "applyConcentrationCorrection" => language == "es" ? "Corrección de concentración" : "Concentration correction",
    "maximumKernelCoefficient" => language == "es" ? "Límite superior del núcleo" : "Kernel upper limit",
    "gridSize" => language == "es" ? "Número de bins" : "Number of bins",
    "automaticSupport" => language == "es" ? "Intervalo D automático por rampa" : "Automatic D range per ramp",
    "inversionEngine" => language == "es" ? "Motor" : "Engine",
    "inversionMethod" => language == "es" ? "Método" : "Method",
    "alphaMode" => language == "es" ? "Selección de regularización" : "Regularization selection",
    "enabledPeakCount" => language == "es" ? "Señales monitorizadas activas" : "Enabled monitored signals",
    "enabledReferenceCount" => language == "es" ? "Referencias internas activas" : "Enabled internal standards",
    "monitoredPpm" => language == "es" ? "Puntos monitorizados / ppm" : "Monitored positions / ppm",
    _ => key
  };
}
