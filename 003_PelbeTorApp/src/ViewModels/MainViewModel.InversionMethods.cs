using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// The per-signal methods the inversion settings offer: the grid entries of Core's algorithm
    /// catalogue, keyed by the 002 method name that Settings.InversionMethod holds (the catalogue's
    /// own Id carries a "grid:" prefix for the map menu).
    /// </summary>
    public IReadOnlyList<DiffusionMapChoice> InversionMethods { get; } =
        DiffusionAlgorithmCatalogue.MapChoices.Where(c => c.GridMethod.Length > 0).Select(c => c with { Id = c.GridMethod }).ToArray();
}
