using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Conditional inversion of one signal under a reviewed flow model, written as a separate revision folder.</summary>
public static class ConvectionInversionService
{
    /// <summary>
    /// Marker written last into a finished revision: a JSON object whose "files" maps each file of
    /// the revision (path relative to the folder) to its SHA-256.
    /// </summary>
    public const string CompletedFile = "COMPLETED.json";

    /// <summary>Inverts the signal under the model, validates it by complete-ramp removal and exports results and report.</summary>
    public static Task<FlowInversionExport> ExportAsync(FlowAudit audit, FlowInversionRequest request, string outputRoot, string language, CancellationToken cancellationToken)
        => throw new NotImplementedException();

    /// <summary>Throws unless the folder is a completed revision whose listed files are all present and unchanged.</summary>
    public static void VerifyRevision(string folder)
    {
        var marker = Path.Combine(folder, CompletedFile);
        if (!File.Exists(marker)) throw new InvalidDataException("Incomplete conditional revision: " + folder);
        using var document = JsonDocument.Parse(File.ReadAllText(marker));
        if (!document.RootElement.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Object || !files.EnumerateObject().Any())
            throw new InvalidDataException("COMPLETED.json lists no files.");
        var root = Path.GetFullPath(folder);
        foreach (var file in files.EnumerateObject())
        {
            var path = Path.GetFullPath(Path.Combine(root, file.Name));
            // A listed path must stay inside the revision folder.
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid path in COMPLETED.json: " + file.Name);
            if (!File.Exists(path)) throw new FileNotFoundException("Revision file missing.", path);
            if (!string.Equals(ConvectionDataService.Sha256(path), file.Value.GetString(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Revision file changed after completion: " + file.Name);
        }
    }
}
