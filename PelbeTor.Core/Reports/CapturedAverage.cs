using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>A horizontal average of several ramp maps of one resin sample, with the ramps it was made from.</summary>
public sealed record ReportMapAverage(RampMapSource[] SourceSnapshots, string AxisMode)
{
    /// <summary>The ramps averaged (same as <see cref="SourceSnapshots"/>).</summary>
    public RampMapSource[] Sources => SourceSnapshots;
}

/// <summary>What the user captured from the average view to put in a report: the average, its view and the ES/EN images.</summary>
public sealed record ReportMapAverageCapture(ReportMapAverage Average, MwosyReportView View, byte[] PngEs, byte[] PngEn);

public static class CapturedAverageReportBinding
{
    /// <summary>
    /// Key that binds a captured average to a resin sample: the acquired data folder (full path,
    /// no trailing separator, case-insensitive) and its processing number, the two things every
    /// source ramp of the average must share.
    /// </summary>
    public static string ResinSampleKey(AnalysisProject project)
    {
        string root = Path.GetFullPath(project.Sample.DataRoot).TrimEnd('\\', '/').ToUpperInvariant();
        return "resin-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root + "|" + project.Sample.ProcessNumber)));
    }
}

public static class ReportMapCapturedAverage
{
    /// <summary>Writes the captured average, its view and the two images into <paramref name="folder"/> (which must not exist yet).</summary>
    public static async Task CreateAsync(ReportMapAverage average, MwosyReportView view, string key, string sampleName, byte[] pngEs, byte[] pngEn, string folder, CancellationToken ct)
    {
        if (average.SourceSnapshots.Length == 0)
            throw new InvalidDataException(UiText.L("El promedio capturado no tiene rampas.", "The captured average has no ramps."));
        foreach (var source in average.SourceSnapshots) source.Map.Validate();
        if (pngEs.Length == 0 || pngEn.Length == 0)
            throw new InvalidDataException(UiText.L("Falta la imagen ES o EN del promedio.", "The ES or EN image of the average is missing."));
        string target = Path.GetFullPath(folder);
        if (Directory.Exists(target) || File.Exists(target))
            throw new IOException(UiText.L("La captura ya existe y no se sobrescribe: ", "The capture already exists and is not overwritten: ") + target);
        // Everything is written into a pending sibling and moved into place at once, so a reader
        // never finds a capture with some of its files missing.
        string pending = target + ".pending-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(pending);
        try
        {
            var files = new (string Name, byte[] Bytes)[]
            {
                (AverageFile, JsonSerializer.SerializeToUtf8Bytes(average, JsonDefaults.Options)),
                (ViewFile, JsonSerializer.SerializeToUtf8Bytes(view, JsonDefaults.Options)),
                ("average_es.png", pngEs),
                ("average_en.png", pngEn),
            };
            var hashes = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var (name, bytes) in files)
            {
                ct.ThrowIfCancellationRequested();
                await File.WriteAllBytesAsync(Path.Combine(pending, name), bytes, ct).ConfigureAwait(false);
                hashes[name] = Convert.ToHexStringLower(SHA256.HashData(bytes));
            }
            var capture = new CapturedAverageManifest(key, sampleName, DateTimeOffset.UtcNow, hashes);
            await File.WriteAllBytesAsync(Path.Combine(pending, CaptureFile), JsonSerializer.SerializeToUtf8Bytes(capture, JsonDefaults.Options), ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Directory.Move(pending, target);
        }
        finally
        {
            if (Directory.Exists(pending)) Directory.Delete(pending, true);
        }
    }

    internal const string AverageFile = "average.json", ViewFile = "view.json", CaptureFile = "capture.json";
}

/// <summary>capture.json of a captured average: what it is bound to and the SHA-256 of each file beside it.</summary>
internal sealed record CapturedAverageManifest(string Key, string SampleName, DateTimeOffset CreatedUtc, SortedDictionary<string, string> Files);

public static class AverageReportExporter
{
    /// <summary>The average stored in a captured-average folder, or null when the folder holds none.</summary>
    public static ReportMapAverage? DeserializeSnapshot(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
        string capturePath = Path.Combine(folder, ReportMapCapturedAverage.CaptureFile);
        if (!File.Exists(capturePath)) return null;
        var capture = JsonSerializer.Deserialize<CapturedAverageManifest>(File.ReadAllBytes(capturePath), JsonDefaults.Options);
        if (capture?.Files is not { Count: > 0 } files || !files.ContainsKey(ReportMapCapturedAverage.AverageFile))
            throw new InvalidDataException(UiText.L("La captura del promedio no lista sus archivos.", "The average capture does not list its files."));
        // Every listed file must still be the one captured: a changed average or image is refused, never shown.
        foreach (var (name, expected) in files)
        {
            string path = Path.Combine(folder, Path.GetFileName(name));
            if (!File.Exists(path) || !string.Equals(TraceabilityService.ComputeFileSha256(path), expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(UiText.L("El promedio capturado se ha modificado: ", "The captured average was modified: ") + name);
        }
        var average = JsonSerializer.Deserialize<ReportMapAverage>(File.ReadAllBytes(Path.Combine(folder, ReportMapCapturedAverage.AverageFile)), JsonDefaults.Options)
            ?? throw new InvalidDataException(UiText.L("El promedio capturado está vacío.", "The captured average is empty."));
        if (average.SourceSnapshots is not { Length: > 0 })
            throw new InvalidDataException(UiText.L("El promedio capturado no tiene rampas.", "The captured average has no ramps."));
        foreach (var source in average.SourceSnapshots) source.Map.Validate();
        return average;
    }
}
