namespace PelbeTor.App.Views;

/// <summary>Display captions the DOSY window can translate before any of its own T(es, en) calls has taught it a pair.</summary>
internal static class ResinText
{
    public static IReadOnlyDictionary<string, (string Es, string En)> DisplayPairs => throw new NotImplementedException();
}
