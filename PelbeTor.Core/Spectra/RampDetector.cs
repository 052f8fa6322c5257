using System.IO;
namespace PelbeTor.Core;

/// <summary>Splits discovered acquisitions into gradient ramps, using the physical series 002's discovery formed.</summary>
public static class RampDetector
{
    /// <summary>
    /// One array per physical series, ordered by experiment number. A series that 002 could not
    /// delimit (repeated levels, a return to the first level) has no single ramp, so the caller
    /// must ask the user instead of choosing one.
    /// </summary>
    public static NumericExperimentInfo[][] Split(IEnumerable<NumericExperimentInfo> acquisitions)
    {
        var ramps = acquisitions.GroupBy(a => a.SeriesId.Length > 0 ? a.SeriesId : a.Directory, StringComparer.Ordinal)
            .Select(g => g.OrderBy(a => a.Number).ToArray()).OrderBy(r => r[0].Number).ToArray();
        var ambiguous = ramps.FirstOrDefault(r => r.Any(a => a.SeriesAmbiguities.Any(w => w.StartsWith("REPEATED_", StringComparison.Ordinal))));
        if (ambiguous is not null)
            throw new AmbiguousAcquisitionTrainException(UiText.L(
                $"Los experimentos {ambiguous[0].Number}–{ambiguous[^1].Number} repiten niveles de gradiente: indique la rampa a mano.",
                $"Experiments {ambiguous[0].Number}–{ambiguous[^1].Number} repeat gradient levels: state the ramp explicitly."));
        return ramps;
    }

    /// <summary>A usable ramp: at least three processed spectra, every gradient known and at least two distinct levels.</summary>
    public static bool IsComplete(NumericExperimentInfo[] ramp) =>
        ramp.Length >= 3 && ramp.All(a => a.HasProcessedSpectrum && a.GradientPercent is { } g && double.IsFinite(g))
        && ramp.Select(a => a.GradientPercent).Distinct().Count() >= 2;

    /// <summary>
    /// The acquisitions the sample's expression names, in the order written; each must be found
    /// exactly once, with a processed spectrum and a gradient level.
    /// </summary>
    public static NumericExperimentInfo[] ValidateRange(SampleConfiguration sample, IEnumerable<NumericExperimentInfo> acquisitions)
    {
        var all = acquisitions.ToArray();
        var selected = ExperimentExpression.Parse(sample.ExperimentExpression).Select(n =>
        {
            var matches = all.Where(a => a.Number == n).ToArray();
            if (matches.Length != 1) throw new InvalidDataException(UiText.L($"No se encuentra un único experimento {n}.", $"Experiment {n} is not found exactly once."));
            var a = matches[0];
            if (!a.HasProcessedSpectrum) throw new InvalidDataException(UiText.L($"El experimento {n} no tiene espectro procesado (pdata/{sample.ProcessNumber}/1r).", $"Experiment {n} has no processed spectrum (pdata/{sample.ProcessNumber}/1r)."));
            if (a.GradientPercent is not { } g || !double.IsFinite(g)) throw new InvalidDataException(UiText.L($"El experimento {n} no declara nivel de gradiente.", $"Experiment {n} declares no gradient level."));
            return a;
        }).ToArray();
        if (selected.Length < 3 || selected.Select(a => a.GradientPercent).Distinct().Count() < 2)
            throw new InvalidDataException(UiText.L("Una rampa necesita al menos tres espectros con dos niveles de gradiente distintos.", "A ramp needs at least three spectra with two distinct gradient levels."));
        return selected;
    }

    /// <summary>The experiment to preview: the sample's preview experiment when it is in the ramp, otherwise the one with the weakest gradient.</summary>
    public static int SelectionExperiment(SampleConfiguration sample, IEnumerable<NumericExperimentInfo> acquisitions)
    {
        var ramp = ValidateRange(sample, acquisitions);
        return ramp.FirstOrDefault(a => a.Number == sample.PreviewExperiment)?.Number
            ?? ramp.OrderBy(a => Math.Abs(a.GradientPercent!.Value)).ThenBy(a => a.Number).First().Number;
    }

    /// <summary>
    /// Writes the ramp description of the sample's selection (ramp number and count, d20, gradient
    /// bounds) from these acquisitions. Acquisitions that hold none of the selected experiments
    /// describe another ramp and leave the sample as it is; a selection only partly present is a
    /// range error.
    /// </summary>
    public static void Describe(SampleConfiguration sample, IEnumerable<NumericExperimentInfo> acquisitions)
    {
        var all = acquisitions.ToArray();
        var numbers = ExperimentExpression.Parse(sample.ExperimentExpression);
        var selected = all.Where(a => numbers.Contains(a.Number)).ToArray();
        if (selected.Length == 0) return;
        if (selected.Length != numbers.Length || selected.Select(a => a.Number).Distinct().Count() != selected.Length)
            throw new InvalidDataException(UiText.L("El rango no coincide con los experimentos adquiridos.", "The range does not match the acquired experiments."));
        // Ramps are the physical series 002 formed; numbering follows their first experiment.
        var series = all.Where(a => a.GradientPercent is not null).GroupBy(a => a.SeriesId.Length > 0 ? a.SeriesId : a.Directory, StringComparer.Ordinal)
            .OrderBy(g => g.Min(a => a.Number)).Select(g => g.Key).ToList();
        var own = selected.Select(a => a.SeriesId.Length > 0 ? a.SeriesId : a.Directory).Distinct(StringComparer.Ordinal).ToArray();
        sample.RampCount = series.Count;
        sample.RampNumber = own.Length == 1 ? series.IndexOf(own[0]) + 1 : 0;
        var gradients = selected.Where(a => a.GradientPercent is { } g && double.IsFinite(g)).Select(a => a.GradientPercent!.Value).ToArray();
        sample.MinimumGradientPercent = gradients.Length == selected.Length ? gradients.Min() : null;
        sample.MaximumGradientPercent = gradients.Length == selected.Length ? gradients.Max() : null;
        // d20 is a property of the ramp only when every spectrum declares the same diffusion time.
        var delays = selected.Select(a => a.DiffusionTimeS).Distinct().ToArray();
        sample.D20Milliseconds = delays is [{ } d] ? d * 1000 : null;
    }
}
