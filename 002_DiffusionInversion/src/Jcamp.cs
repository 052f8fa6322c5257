/*
 * Turns parameter text into typed values. Parse first collects the raw text of each "##$KEY="
 * entry, joining continuation lines and dropping "$$" comments outside angle brackets. It then
 * converts each entry to a scalar, or to an array when the text starts with a "(a..b)" header,
 * keeping the origin a in ArrayOrigins. The accessors read this result and return NaN, null or a
 * fallback when a key is missing or holds another type. Strict mode throws on duplicate keys and
 * on array length mismatches; lenient mode keeps the last duplicate and records mismatches in
 * Warnings.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DiffusionInversion;

public sealed class Jcamp
{
    public Dictionary<string, object?> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> ArrayOrigins { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Warnings { get; } = new();
    public object? Get(string key) => Values.GetValueOrDefault(key);
    public double Number(string key, double fallback = double.NaN) =>
        Get(key) is double d ? d : fallback;
    public string Text(string key, string fallback = "") =>
        Get(key) as string ?? fallback;
    public object? At(string key, int brukerIndex)
    {
        if (Get(key) is not object?[] a) return null;
        // Shifts by the stored origin, which defaults to 0: for an array declared "(1..3)", index
        // 1 maps to element 0. Out-of-range indexes give null.
        int i = brukerIndex - ArrayOrigins.GetValueOrDefault(key);
        return i >= 0 && i < a.Length ? a[i] : null;
    }
    public double AtNumber(string key, int index) => At(key, index) is double d ? d : double.NaN;
    public static Jcamp Read(string path, bool strict = true) =>
        Parse(File.ReadAllText(path, Encoding.Latin1), strict);
    static object? Scalar(string text)
    {
        text = text.Trim();
        // Bracketed text is returned without its brackets and is never parsed, so "<12>" stays a
        // string.
        if (text.StartsWith('<') && text.EndsWith('>')) return text[1..^1];
        if (text is "yes" or "no") return text == "yes";
        // A 'd' exponent becomes 'E', so "1.5d3" parses as 1500; text that still fails to parse is
        // kept as a string.
        return double.TryParse(Regex.Replace(text, "[dD]", "E"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double d) ? d : text;
    }
    static string StripComment(string line)
    {
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            // Tracks whether the scan is inside angle brackets, so a "$$" within a bracketed
            // string is not treated as a comment.
            if (line[i] == '<') quoted = true;
            else if (line[i] == '>') quoted = false;
            else if (!quoted && i + 1 < line.Length && line[i] == '$' && line[i + 1] == '$') return line[..i];
        }
        return line;
    }
    public static Jcamp Parse(string text, bool strict = true)
    {
        var raw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? key = null;
        var value = new StringBuilder();
        void Flush()
        {
            if (key is null) return;
            if (strict && raw.ContainsKey(key)) throw new InvalidDataException($"Duplicate parameter {key}");
            raw[key] = value.ToString().Trim();
        }
        foreach (string original in text.Split('\n'))
        {
            string line = StripComment(original).Trim();
            if (line.StartsWith("##"))
            {
                // Every "##" line ends the pending entry. A "##" line that lacks the "$KEY=" form
                // leaves key null, so its continuation lines are dropped.
                Flush(); key = null; value.Clear();
                Match m = Regex.Match(line, @"^##\$([^=]+)=\s*(.*)$");
                if (m.Success) { key = m.Groups[1].Value.Trim().ToUpperInvariant(); value.Append(m.Groups[2].Value); }
            }
            else if (key is not null && line.Length > 0) value.Append(' ').Append(line);
        }
        Flush();
        Jcamp result = new();
        foreach (var (name, content) in raw)
        {
            // For example, "(0..3) 1 2 3 4" gives origin 0 and count 4.
            Match arr = Regex.Match(content, @"^\(\s*(-?\d+)\s*\.\.\s*(-?\d+)\s*\)\s*(.*)$", RegexOptions.Singleline);
            if (!arr.Success) { result.Values[name] = Scalar(content); continue; }
            int origin = int.Parse(arr.Groups[1].Value), count = int.Parse(arr.Groups[2].Value) - origin + 1;
            if (count < 0 || count > 10_000_000) throw new InvalidDataException($"Invalid array size {name}");
            var values = new List<object?>();
            // Each token is a repeat group "@n*(v)", a bracketed string, a parenthesised group or
            // a whitespace-free word.
            foreach (Match tok in Regex.Matches(arr.Groups[3].Value, @"@\d+\*\([^)]*\)|<[^>]*>|\([^)]*\)|[^\s]+"))
            {
                Match rep = Regex.Match(tok.Value, @"^@(\d+)\*\((.*)\)$");
                int n = rep.Success ? int.Parse(rep.Groups[1].Value) : 1;
                // Caps growth at the larger of the declared count and one million.
                if (values.Count + n > Math.Max(count, 1_000_000)) throw new InvalidDataException("Oversized array");
                object? v = Scalar(rep.Success ? rep.Groups[2].Value : tok.Value);
                for (int i = 0; i < n; i++) values.Add(v);
            }
            if (values.Count != count)
            {
                string warning = $"{name}: expected {count}, found {values.Count}";
                if (strict) throw new InvalidDataException(warning);
                result.Warnings.Add(warning);
            }
            result.Values[name] = values.ToArray();
            result.ArrayOrigins[name] = origin;
        }
        return result;
    }
}
