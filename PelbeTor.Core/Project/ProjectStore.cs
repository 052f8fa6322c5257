/*
 * Reads and writes AnalysisProject JSON through the shared serializer options. Loading refuses a
 * file that deserializes to null, carries any other schema value or has an empty project id, and
 * only then records the file's absolute path. Saving writes through AtomicFile and records the
 * path after that write returns.
 */
using System.IO;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Saves and opens projects (*.resinatonce.json) and the project snapshots kept with every run.</summary>
public sealed class ProjectStore
{
    public async Task<AnalysisProject> LoadAsync(string path, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A project path is required.", nameof(path));
        await using var stream = File.OpenRead(path);
        // A file holding only the JSON literal null deserializes to null and is reported as an
        // empty project file.
        var project = await JsonSerializer.DeserializeAsync<AnalysisProject>(stream, JsonDefaults.Options, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("Empty project file: " + path);
        // Older schemas are refused instead of half-read: fields changed meaning between versions.
        if (project.Schema != AnalysisProject.CurrentSchema)
            throw new InvalidDataException($"Unsupported project schema '{project.Schema}' in {path}.");
        if (project.ProjectId == Guid.Empty) throw new InvalidDataException("Project without identity: " + path);
        project.ProjectFilePath = Path.GetFullPath(path);
        return project;
    }

    public async Task SaveAsync(AnalysisProject project, string path, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A project path is required.", nameof(path));
        await AtomicFile.WriteAllTextAsync(path, JsonSerializer.Serialize(project, JsonDefaults.Options), ct).ConfigureAwait(false);
        // Set only after the atomic write completes, so a failed or cancelled save leaves the
        // previous ProjectFilePath unchanged.
        project.ProjectFilePath = Path.GetFullPath(path);
    }
}
