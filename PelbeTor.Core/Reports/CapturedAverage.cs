using System.IO;
using System.Security.Cryptography;
using System.Text;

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
    public static Task CreateAsync(ReportMapAverage average, MwosyReportView view, string key, string sampleName, byte[] pngEs, byte[] pngEn, string folder, CancellationToken ct) => throw new NotImplementedException();
}

public static class AverageReportExporter
{
    /// <summary>The average stored in a captured-average folder, or null when the folder holds none.</summary>
    public static ReportMapAverage? DeserializeSnapshot(string folder) => throw new NotImplementedException();
}
