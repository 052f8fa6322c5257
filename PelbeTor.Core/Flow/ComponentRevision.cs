namespace PelbeTor.Core;

/// <summary>
/// Component revisions of saved results. A revision never overwrites its result: it is written to
/// &lt;original&gt;/component_revisions/&lt;revision&gt;, and the original marks the active one in
/// active_component_revision.json.
/// </summary>
public sealed class ComponentRevisionService
{
    public const string RevisionsFolder = "component_revisions";

    /// <summary>The original result folder of a folder that may be one of its revisions; any other folder maps to itself.</summary>
    public static string OriginalDirectory(string folder)
    {
        var full = ConvectionDataService.Normalize(folder);
        var parent = Path.GetDirectoryName(full);
        return parent is not null && string.Equals(Path.GetFileName(parent), RevisionsFolder, StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(parent)! : full;
    }

    /// <summary>Re-selects components of a saved result (no new inversion) and writes a new revision; returns its folder.</summary>
    public Task<string> ReviseAsync(string folder, int[] choices, string matlabExecutable, string scientificCoreRoot, CancellationToken cancellation = default,
        bool[]? includedSignals = null, string? protocolOverride = null)
        => throw new NotImplementedException();
}

/// <summary>Result folders changed by a component/membership edit, and the signal to show again afterwards.</summary>
public sealed record ComponentRevisionUpdate(string[] OriginalDirectories, string? SelectedDirectory, string? SelectedSignal, bool PersistMembership);

/// <summary>Saved distributions of result folders, for the distribution viewer.</summary>
public static class DistributionArchive
{
    const string SnapshotFile = "project_snapshot.resinatonce.json";

    /// <summary>Every result folder at or below root (a folder holding a project snapshot), revisions mapped to their original.</summary>
    public static string[] DiscoverFolders(string root)
    {
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException(root);
        return Directory.EnumerateFiles(root, SnapshotFile, SearchOption.AllDirectories)
            .Select(f => ComponentRevisionService.OriginalDirectory(Path.GetDirectoryName(f)!))
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>One record per signal of the result folder.</summary>
    public static IEnumerable<DistributionRecord> Load(string folder) => throw new NotImplementedException();
}
