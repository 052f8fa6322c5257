using System.IO;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Per-user preferences (not per project): languages, theme, help and report-figure choices, saved probe profiles.</summary>
public sealed class ApplicationPreferences
{
    /// <summary>Interface language code ("es" or "en").</summary>
    public string Language { get; set; } = "es";
    public string ReportLanguage { get; set; } = "es";
    /// <summary>"light" or "dark".</summary>
    public string DisplayTheme { get; set; } = "light";
    /// <summary>"light" (few CPU threads) or "advanced" for the local assistant.</summary>
    public string HelpComputeProfile { get; set; } = "light";
    public bool ProactiveHelpEnabled { get; set; } = true;
    public bool ProactivePopupsEnabled { get; set; } = true;
    /// <summary>Report figure: "none", "DOSY" or "MwOSY".</summary>
    public string ReportMapMode { get; set; } = "MwOSY";
    /// <summary>"mean" (per-sample mean), "selected" (added ramp figures) or "frozen-average".</summary>
    public string ReportMapSource { get; set; } = "mean";
    public List<CalibrationProfile> CalibrationProfiles { get; set; } = new();
    /// <summary>Optional behaviours switched on by name (e.g. "referenceDuplicateBandsShape"); none by default.</summary>
    public List<string> Features { get; set; } = new();
}

/// <summary>Loads and saves <see cref="ApplicationPreferences"/> as JSON under the user's local application data.</summary>
public sealed class ApplicationPreferencesStore
{
    public ApplicationPreferencesStore(string? filePath = null)
        => FilePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeTor", "preferences.json");

    public string FilePath { get; }

    /// <summary>Defaults when nothing was saved yet; a damaged file throws so the caller can tell the user instead of silently resetting.</summary>
    public ApplicationPreferences Load()
    {
        if (!File.Exists(FilePath)) return new ApplicationPreferences();
        return JsonSerializer.Deserialize<ApplicationPreferences>(File.ReadAllText(FilePath), JsonDefaults.Options)
            ?? throw new InvalidDataException("Empty preferences file: " + FilePath);
    }

    public void Save(ApplicationPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(preferences, JsonDefaults.Options));
    }
}

/// <summary>Write-then-rename, so a crash never leaves a half-written project, journal or preference file.</summary>
internal static class AtomicFile
{
    public static void WriteAllText(string path, string text)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temporary, text);
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static async Task WriteAllTextAsync(string path, string text, CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await File.WriteAllTextAsync(temporary, text, ct).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
