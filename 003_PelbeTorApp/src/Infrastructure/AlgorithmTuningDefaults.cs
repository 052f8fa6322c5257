/*
 * Holds a fixed list of AnalysisSettings property names and compares or resets just those
 * properties by reflection against a freshly built defaults instance. For builds that instance,
 * IsStandard compares against it and Restore copies its values back, so properties not in the list
 * are never read or written.
 */
using System.Reflection;
using PelbeTor.Core;

namespace PelbeTor.App.Infrastructure;

internal static class AlgorithmTuningDefaults
{
    internal static readonly string[] Properties =
    [
        nameof(AnalysisSettings.InversionAxisMode),
        nameof(AnalysisSettings.GridSpacing), nameof(AnalysisSettings.MinimumKernelCoefficient), nameof(AnalysisSettings.MaximumKernelCoefficient), nameof(AnalysisSettings.MinimumDiffusion), nameof(AnalysisSettings.MaximumDiffusion),
        nameof(AnalysisSettings.AlphaMode), nameof(AnalysisSettings.RegularizationAlpha), nameof(AnalysisSettings.AlphaSearchMinimum), nameof(AnalysisSettings.AlphaSearchMaximum), nameof(AnalysisSettings.AlphaSearchCount),
        nameof(AnalysisSettings.TrainTerminationFactor), nameof(AnalysisSettings.RegularizationOrder), nameof(AnalysisSettings.InversionTolerance),
        nameof(AnalysisSettings.NoiseRadius), nameof(AnalysisSettings.SparsePenalty), nameof(AnalysisSettings.LowRankPenalty),
        nameof(AnalysisSettings.EntropyWeight), nameof(AnalysisSettings.OuterIterations), nameof(AnalysisSettings.ApiSparsity),
        nameof(AnalysisSettings.GridSize), nameof(AnalysisSettings.MaxIterations), nameof(AnalysisSettings.MaximumGaussianComponents),
        nameof(AnalysisSettings.MinimumReferenceRSquared), nameof(AnalysisSettings.PeakSearchRadiusPpm)
    ];

    /// <summary>
    /// Only GridSize is set explicitly: 256 when InversionEngine is exactly "api" (ordinal,
    /// case-sensitive), otherwise whatever a new AnalysisSettings holds; every other property keeps
    /// its constructor default.
    /// </summary>
    internal static AnalysisSettings For(AnalysisSettings current) => new() { GridSize = current.InversionEngine == "api" ? 256 : new AnalysisSettings().GridSize };

    internal static bool IsStandard(AnalysisSettings current)
    {
        var defaults = For(current);
        // Static Equals compares boxed values, so numbers, enums and strings compare by value. Any
        // listed name that is not a public instance property makes GetProperty return null and the
        // ! lead to a NullReferenceException.
        return Properties.All(name => Equals(typeof(AnalysisSettings).GetProperty(name)!.GetValue(current), typeof(AnalysisSettings).GetProperty(name)!.GetValue(defaults)));
    }
    internal static void Restore(AnalysisSettings current)
    {
        var defaults = For(current);
        foreach (var name in Properties)
        {
            // InversionEngine is not in the list, so it stays unchanged and the engine-dependent
            // GridSize chosen by For remains consistent with it.
            PropertyInfo property = typeof(AnalysisSettings).GetProperty(name)!;
            property.SetValue(current, property.GetValue(defaults));
        }
    }
}
