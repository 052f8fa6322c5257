using System.IO;
using System.Globalization;

namespace PelbeTor.Core;

/// <summary>The experiment-number list of a ramp as the user types it: "1:16", "3,5,7-9", "10 11".</summary>
public static class ExperimentExpression
{
    /// <summary>
    /// Expands the expression to experiment numbers in the order written; a repeated number is an
    /// error because a ramp row would otherwise be counted twice.
    /// </summary>
    public static int[] Parse(string? expression)
    {
        if (string.IsNullOrWhiteSpace(expression)) throw new FormatException(UiText.L("La lista de experimentos está vacía.", "The experiment list is empty."));
        var numbers = new List<int>();
        foreach (var token in expression.Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            int cut = token.IndexOfAny([':', '-'], 1);
            if (cut < 0) { numbers.Add(Number(token)); continue; }
            int from = Number(token[..cut]), to = Number(token[(cut + 1)..]);
            if (to < from) throw new FormatException(UiText.L($"Intervalo descendente: {token}", $"Descending range: {token}"));
            for (int n = from; n <= to; n++) numbers.Add(n);
        }
        if (numbers.Distinct().Count() != numbers.Count) throw new FormatException(UiText.L("Un experimento aparece más de una vez.", "An experiment appears more than once."));
        return [.. numbers];
    }

    static int Number(string text) =>
        int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n > 0 ? n
            : throw new FormatException(UiText.L($"Número de experimento no válido: «{text}»", $"Invalid experiment number: '{text}'"));
}
