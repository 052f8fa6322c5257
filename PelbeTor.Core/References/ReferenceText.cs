namespace PelbeTor.Core;

/// <summary>
/// The two-language switch of the reference screens. It goes through UiText so every reference
/// text also teaches UiText.T its pair, and a stored Spanish text can be shown in English later.
/// </summary>
public static class ReferenceText
{
    public static string Pick(string es, string en) => UiText.L(es, en);
}
