using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelbeTor.Core;

/// <summary>Reads, diagnoses, saves and verifies convection audits of DOSY attenuation data.</summary>
public static partial class ConvectionDataService
{
    /// <summary>File name of a saved audit; the window's open dialog filters for it.</summary>
    public const string AuditFile = "convection_audit.json";

    // A private, fixed option set: the key must not change when the display options of the
    // program change, only when the request itself changes. Unset settings may hold NaN, which
    // must hash rather than throw.
    static readonly JsonSerializerOptions KeyOptions = new() { ReferenceHandler = ReferenceHandler.IgnoreCycles, WriteIndented = false, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    /// <summary>
    /// SHA-256 of the whole request (root, settings, every ramp, width, encoding, controls and
    /// extraction protocol). The root is normalised first so two spellings of one folder give one key.
    /// </summary>
    public static string Key(FlowInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var normalized = input with { DataRoot = Normalize(input.DataRoot) };
        var json = JsonSerializer.Serialize(normalized, KeyOptions);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }

    /// <summary>
    /// Writes the audit into a new time-stamped folder under outputRoot and returns that folder.
    /// Nothing of the original data or results is touched.
    /// </summary>
    public static async Task<string> Save(FlowAudit audit, string outputRoot, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(audit);
        var folder = NewFolder(outputRoot, "convection");
        await File.WriteAllTextAsync(Path.Combine(folder, AuditFile), JsonSerializer.Serialize(audit, NativeAnalysisService.StateOptions), cancellationToken);
        return folder;
    }

    /// <summary>Throws unless every source file still exists with its recorded length and SHA-256.</summary>
    public static void VerifyFiles(IEnumerable<FlowSourceFile> files)
    {
        foreach (var file in files ?? throw new InvalidDataException("The review lists no source files."))
        {
            if (!File.Exists(file.Path)) throw new FileNotFoundException("Original data file missing: " + file.Path, file.Path);
            if (new FileInfo(file.Path).Length != file.Length || !string.Equals(Sha256(file.Path), file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Original data changed since the review: " + file.Path);
        }
    }

    /// <summary>Records a file read for a study.</summary>
    public static FlowSourceFile Source(string path) => new(Path.GetFullPath(path), Sha256(path), new FileInfo(path).Length);

    internal static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    internal static string Normalize(string path) => string.IsNullOrWhiteSpace(path) ? "" : Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>A fresh folder; a second save in the same second gets a suffix rather than overwriting.</summary>
    internal static string NewFolder(string outputRoot, string prefix)
    {
        if (string.IsNullOrWhiteSpace(outputRoot)) throw new ArgumentException("An output folder is required.", nameof(outputRoot));
        var stem = Path.Combine(outputRoot, prefix + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture));
        var folder = stem;
        for (int i = 2; Directory.Exists(folder); i++) folder = stem + "_" + i;
        Directory.CreateDirectory(folder);
        return folder;
    }
}
