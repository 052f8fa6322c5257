using System.Globalization;
using System.IO;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Cursor behaviour of the spectrum plot (no mode is named by the callers yet).</summary>
public enum CursorMode { }

/// <summary>Path comparison the way Windows resolves folders: full path, case-insensitive, trailing separators ignored.</summary>
public static class PathSemantics
{
    public static bool PathEqual(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
    }

    static string Normalize(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)));
}

/// <summary>Decimal text typed or stored by the user, read exactly (no binary rounding) and culture-independently.</summary>
public static class ExactDecimalText
{
    /// <summary>Null for empty or non-numeric text; both '.' and ',' are accepted as the decimal mark.</summary>
    public static decimal? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var normalized = text.Trim().Replace(',', '.');
        return decimal.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
    }
}

/// <summary>Which signal roles may enter resin-level (polymer) quantities.</summary>
public static class ResinScope
{
    /// <summary>
    /// Unreviewed or resin signals contribute; a role explicitly reviewed as something else
    /// (solvent, reference, additive, excluded…) does not get the polymer mass scale.
    /// </summary>
    public static bool CanContribute(string? role)
        => string.IsNullOrWhiteSpace(role)
           || role.Equals("unreviewed", StringComparison.OrdinalIgnoreCase)
           || role.StartsWith("resin", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Which saved runs may serve as a source of a calibration.</summary>
public static class RunCompatibility
{
    /// <summary>
    /// True for a run calculated with the normal SP4 calibration protocol. "SP4" is named nowhere
    /// else, so the rule is the plain one the strict source check (LoadTransferSource) starts from:
    /// a completed run whose job.json fitted its own factor on a primary internal reference — no
    /// transferred factor and no no-reference decision. Anything unreadable is not a candidate.
    /// </summary>
    public static bool NormalSp4Calibration(RunRecord run)
    {
        if (run.Status != "Completado" || string.IsNullOrWhiteSpace(run.OutputDirectory)) return false;
        try
        {
            var job = JsonSerializer.Deserialize<AnalysisJob>(File.ReadAllText(Path.Combine(run.OutputDirectory, ResultFiles.Job)), JsonDefaults.Options);
            return job is { ReferenceFactorTransfer: null, NoInternalReferenceDecision: null } && job.References.Any(r => r.IsPrimary);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { return false; }
    }
}
