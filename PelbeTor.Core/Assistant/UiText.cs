using System.Collections.Concurrent;
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>
/// The program's two-language (es/en) text switch. The source texts are written in Spanish; the
/// English form of a text is known once a call site has given both (L/Choose) or it is a keyed text.
/// </summary>
public static class UiText
{
    private static string _language = "es";
    // Spanish text -> English text, learnt from every bilingual call so T/F can translate it again
    // later (view models store the Spanish text and translate it at display time).
    private static readonly ConcurrentDictionary<string, string> English = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, string> Spanish = new(StringComparer.Ordinal);
    // Keys used by {r:Text key} in XAML.
    private static readonly Dictionary<string, (string Es, string En)> Keys = new(StringComparer.Ordinal)
    {
        ["app.save"] = ("Guardar", "Save"),
    };

    /// <summary>Raised after the active language changes, so open windows can refresh their texts.</summary>
    public static event EventHandler? LanguageChanged;

    /// <summary>"es" or "en"; anything that is not "en" is Spanish, the language the texts are written in.</summary>
    public static string Language
    {
        get => _language;
        set
        {
            var next = string.Equals(value?.Trim(), "en", StringComparison.OrdinalIgnoreCase) ? "en" : "es";
            if (next == _language) return;
            _language = next;
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>Culture for numbers and dates in the active language.</summary>
    public static CultureInfo Culture => CultureFor(_language);

    public static CultureInfo CultureFor(string language) => CultureInfo.GetCultureInfo(language == "en" ? "en-GB" : "es-ES");

    /// <summary>The text for the active language; also teaches T the pair.</summary>
    public static string L(string es, string en)
    {
        Learn(es, en);
        return _language == "en" ? en : es;
    }

    public static string Choose(string es, string en) => L(es, en);

    /// <summary>Translates a stored source text into the active language; a text with no known pair is shown as written.</summary>
    public static string T(string text) => TranslateDisplay(text, _language);

    public static string TranslateDisplay(string text) => TranslateDisplay(text, _language);

    /// <summary>Translates a display text into the given language, whichever of the two it was stored in.</summary>
    public static string TranslateDisplay(string text, string language)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        if (language == "en") return English.TryGetValue(text, out var en) ? en : text;
        return Spanish.TryGetValue(text, out var es) ? es : text;
    }

    /// <summary>Interpolated text: the format is translated, then filled with the active culture.</summary>
    public static string F(FormattableString text) => string.Format(Culture, T(text.Format), text.GetArguments());

    /// <summary>Keyed text for XAML bindings; an unknown key shows itself so the gap is visible.</summary>
    public static string Get(string key) => Keys.TryGetValue(key, out var pair) ? (_language == "en" ? pair.En : pair.Es) : key;

    private static void Learn(string es, string en)
    {
        if (string.IsNullOrEmpty(es) || string.IsNullOrEmpty(en) || es == en) return;
        English.TryAdd(es, en);
        Spanish.TryAdd(en, es);
    }
}
