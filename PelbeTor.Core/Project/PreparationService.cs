using System.Text.Json.Nodes;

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

    /// <summary>Reads the weighings written in the titles of the ramp's experiments.</summary>
    public static void ReadForRamp(SampleConfiguration sample, IReadOnlyList<NumericExperimentInfo> experiments) => throw new NotImplementedException();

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
