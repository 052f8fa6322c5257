namespace PelbeTor.App.Views;

/// <summary>Display captions the DOSY window can translate before any of its own T(es, en) calls has taught it a pair.</summary>
internal static class ResinText
{
    // Captions the window sets as plain literals rather than through T(es, en): the threshold control's
    // tooltip (written in Spanish only), the concentration constant's field label (written in English
    // only), and the fixed labels of its plots and buttons. Each pair is keyed by both of its texts, as
    // T does, so a caption shown in either language switches to the other.
    static readonly (string Es, string En)[] Pairs =
    [
        ("Ajuste visual con histograma", "Visual adjustment with histogram"),
        ("k (constante)", "k (constant)"),
        ("residuo / máx.", "residual / max"),
        ("Bins D", "D bins"),
    ];

    public static IReadOnlyDictionary<string, (string Es, string En)> DisplayPairs { get; } = Pairs
        .SelectMany(p => new[] { (Key: p.Es, Pair: p), (Key: p.En, Pair: p) })
        .DistinctBy(p => p.Key)
        .ToDictionary(p => p.Key, p => p.Pair, StringComparer.Ordinal);
}
