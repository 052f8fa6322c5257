using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PelbeTor.Core;

/// <summary>
/// Weighings of a ramp (solute and solvent masses): where they came from, when they were confirmed
/// and when a change of range makes them need a new review. The concentration correction uses them,
/// so nothing reaches a calculation unconfirmed.
/// </summary>
public static class PreparationService
{
    /// <summary>The user typed the masses: they are now the user's and must be confirmed again.</summary>
    public static void MarkManual(SampleConfiguration sample)
    {
        sample.PreparationSourceKind = "manual";
        sample.PreparationSource = UiText.L("Manual", "Manual");
        sample.PreparationNote = "Pesadas editadas manualmente; confírmelas antes de calcular.";
        sample.PreparationObservations.Clear();
        Unconfirm(sample);
    }

    /// <summary>Confirms the current masses; throws when they cannot describe a real solution.</summary>
    public static void Confirm(SampleConfiguration sample)
    {
        if (!double.IsFinite(sample.SoluteMassMg) || sample.SoluteMassMg <= 0)
            throw new InvalidOperationException(UiText.L("La masa de soluto debe ser positiva.", "The solute mass must be positive."));
        if (!double.IsFinite(sample.SolventMassMg) || sample.SolventMassMg <= 0)
            throw new InvalidOperationException(UiText.L("La masa de disolvente debe ser positiva (total mayor que soluto).", "The solvent mass must be positive (total above solute)."));
        sample.PreparationRequiresReview = false;
        sample.PreparationConfirmedUtc = DateTimeOffset.UtcNow;
        if (string.IsNullOrWhiteSpace(sample.PreparationSourceKind)) sample.PreparationSourceKind = "manual";
        if (string.IsNullOrWhiteSpace(sample.PreparationSource)) sample.PreparationSource = UiText.L("Manual", "Manual");
        sample.PreparationNote = "Pesadas confirmadas.";
    }

    /// <summary>Confirms every row it can; a row that cannot be confirmed is reported, not forced.</summary>
    public static IReadOnlyList<(BatchSample Sample, string? Error)> ConfirmAll(IEnumerable<BatchSample> samples, Guid operationId)
    {
        var outcomes = new List<(BatchSample, string?)>();
        foreach (var sample in samples)
        {
            try
            {
                Confirm(sample.Configuration);
                sample.Configuration.PreparationConfirmationBatchId = operationId;
                sample.RefreshPreparation();
                outcomes.Add((sample, null));
            }
            catch (InvalidOperationException exception) { outcomes.Add((sample, exception.Message)); }
        }
        return outcomes;
    }

    /// <summary>Another data folder or experiment range: masses read from the old titles no longer apply.</summary>
    public static void RequireReviewAfterRangeChange(SampleConfiguration sample)
    {
        if (sample.PreparationSourceKind is "ramp-title" or "suggested-title")
        {
            sample.PreparationSourceKind = "";
            sample.PreparationSource = "";
            sample.PreparationObservations.Clear();
        }
        sample.PreparationNote = "El rango cambió: revise las pesadas.";
        Unconfirm(sample);
    }

    /// <summary>
    /// Reads the weighings written in the titles of the ramp's experiments (<paramref name="experiments"/>
    /// covers the whole data folder). Title convention: in <see cref="NumericExperimentInfo.Title"/>
    /// the first two amounts written "&lt;n&gt; mg" (decimal mark '.' or ',', e.g. "PS 10,5 mg en 600 mg CDCl3")
    /// are the solute and then the solvent; when the word "total" stands right before or after the
    /// second amount ("10 mg, total 610 mg" or "10 mg / 610 mg total") it is the total and the
    /// solvent is total − solute. A title with fewer than two amounts, or whose amounts give no
    /// positive solute and solvent, holds no weighing.
    /// Titles in the ramp that agree give the masses ("ramp-title"); titles that disagree keep the
    /// masses and are listed as conflicting; with none in the ramp the nearest weighing title of the
    /// folder is proposed ("suggested-title"). Whatever was read, the weighings must be confirmed again.
    /// </summary>
    public static void ReadForRamp(SampleConfiguration sample, IReadOnlyList<NumericExperimentInfo> experiments)
    {
        var ramp = ExperimentExpression.Parse(sample.ExperimentExpression).ToHashSet();
        var weighed = experiments.Select(e => (Experiment: e, Masses: TitleMasses(e.Title))).Where(x => x.Masses is not null)
            .Select(x => new PreparationObservation(x.Experiment.Number, x.Experiment.Title.Trim(), (double)x.Masses!.Value.Solute, (double)x.Masses.Value.Solvent))
            .OrderBy(o => o.Experiment).ToArray();
        var inRamp = weighed.Where(o => ramp.Contains(o.Experiment)).ToArray();
        sample.PreparationConflictingTitles.Clear();
        if (inRamp.Length > 0 && inRamp.DistinctBy(o => (o.SoluteMassMg, o.SolventMassMg)).Count() == 1)
            Take(sample, inRamp, "ramp-title", "title exp. " + inRamp[0].Experiment,
                $"Pesadas leídas del title de {inRamp.Length} experimento(s) de la rampa; confírmelas.");
        else if (inRamp.Length > 0)
        {
            // Disagreeing titles are not resolved by picking one: the masses stay as they were and
            // the titles go to the review.
            if (sample.PreparationSourceKind is "ramp-title" or "suggested-title")
            {
                sample.PreparationSourceKind = "";
                sample.PreparationSource = "";
                sample.PreparationObservations.Clear();
            }
            sample.PreparationConflictingTitles.AddRange(inRamp.Select(o => $"exp. {o.Experiment}: {o.Title}"));
            sample.PreparationNote = $"Los titles de la rampa indican pesadas distintas ({inRamp.DistinctBy(o => (o.SoluteMassMg, o.SolventMassMg)).Count()}); se conservan las pesadas actuales. Revíselas.";
        }
        else if (weighed.Length > 0 && ramp.Count > 0)
        {
            var nearest = weighed.MinBy(o => ramp.Min(n => Math.Abs(n - o.Experiment)))!;
            Take(sample, [nearest], "suggested-title", "title exp. " + nearest.Experiment,
                $"Ningún title de la rampa tiene pesadas; se sugieren las del experimento {nearest.Experiment}, fuera de la rampa.");
        }
        else sample.PreparationNote = "Ningún title de la carpeta tiene pesadas («<n> mg» de soluto y de disolvente o total); introdúzcalas a mano.";
        Unconfirm(sample);
    }

    static void Take(SampleConfiguration sample, PreparationObservation[] observations, string kind, string source, string note)
    {
        sample.SoluteMassMg = observations[0].SoluteMassMg;
        sample.SolventMassMg = observations[0].SolventMassMg;
        sample.PreparationObservations = observations.ToList();
        sample.PreparationTitle = observations[0].Title;
        sample.PreparationSource = source;
        sample.PreparationSourceKind = kind;
        sample.PreparationNote = note;
    }

    static readonly Regex Amount = new(@"(\d+(?:[.,]\d+)?)\s*mg\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Solute and solvent (mg) written in a title under the convention of <see cref="ReadForRamp"/>; null when it holds none.</summary>
    static (decimal Solute, decimal Solvent)? TitleMasses(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return null;
        var amounts = Amount.Matches(title);
        if (amounts.Count < 2) return null;
        decimal? solute = ExactDecimalText.Parse(amounts[0].Groups[1].Value), second = ExactDecimalText.Parse(amounts[1].Groups[1].Value);
        if (solute is not > 0 || second is null) return null;
        var after = title[(amounts[1].Index + amounts[1].Length)..];
        bool total = Regex.IsMatch(title[..amounts[1].Index], @"total\s*[:=]?\s*$", RegexOptions.IgnoreCase)
                     || Regex.IsMatch(after, @"^\s*total\b", RegexOptions.IgnoreCase);
        decimal solvent = total ? second.Value - solute.Value : second.Value;
        return solvent > 0 ? (solute.Value, solvent) : null;
    }

    static void Unconfirm(SampleConfiguration sample)
    {
        sample.PreparationRequiresReview = true;
        sample.PreparationConfirmedUtc = null;
        sample.PreparationConfirmationBatchId = null;
    }
}

/// <summary>
/// Temperature used by the next calculation: acquisition (TE) or manual, and the factor that
/// normalises D to the reference temperature. Computed by 002's Calibration.Temperature.
/// </summary>
public sealed record TemperaturePlan(double SampleK, double MinimumK, double MaximumK, double OutputK, double Factor, string Source, string[] Warnings)
{
    public static TemperaturePlan Create(AnalysisSettings settings, IReadOnlyList<NumericExperimentInfo> experiments)
    {
        double[] temperatures;
        if (settings.UseAcquisitionTemperature)
        {
            if (experiments.Count == 0)
                throw new InvalidOperationException(UiText.L("TE: no hay experimentos cargados.", "TE: no experiments loaded."));
            if (experiments.Any(e => e.TemperatureK is not > 0))
                throw new InvalidOperationException(UiText.L("TE: falta la temperatura de adquisición en algún experimento; use una temperatura manual.", "TE: an experiment lacks its acquisition temperature; use a manual temperature."));
            temperatures = experiments.Select(e => e.TemperatureK!.Value).ToArray();
        }
        else
        {
            if (!double.IsFinite(settings.ManualTemperatureK) || settings.ManualTemperatureK <= 0)
                throw new InvalidOperationException(UiText.L("La temperatura manual debe ser positiva (K).", "The manual temperature must be positive (K)."));
            temperatures = [settings.ManualTemperatureK];
        }
        var source = settings.UseAcquisitionTemperature ? "TE" : "manual";
        JsonObject result;
        try
        {
            result = DiffusionInversion.Calibration.Temperature(new JsonObject
            {
                ["temperatures_k"] = new JsonArray(temperatures.Select(t => (JsonNode)JsonValue.Create(t)!).ToArray()),
                ["reference_k"] = settings.ReferenceTemperatureK,
                ["enabled"] = settings.CorrectTemperature,
                ["source"] = source,
            });
        }
        catch (ArgumentException exception) { throw new InvalidOperationException(exception.Message, exception); }
        return new TemperaturePlan(
            (double)result["mean_k"]!, (double)result["minimum_k"]!, (double)result["maximum_k"]!,
            (double)result["output_k"]!, (double)result["factor"]!, source,
            result["warnings"]!.AsArray().Select(w => (string)w!).ToArray());
    }
}
