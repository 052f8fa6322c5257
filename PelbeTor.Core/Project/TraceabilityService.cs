using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>
/// SHA-256 traceability: manifests of the original Bruker files a calculation reads, JSON artefacts
/// written together with their hash, and the append-only audit trail (JSON Lines).
/// </summary>
public sealed class TraceabilityService
{
    // Appends from several view-model paths may overlap; one writer at a time keeps each JSON line whole.
    static readonly SemaphoreSlim AuditGate = new(1, 1);

    public static string ComputeFileSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    public static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Fingerprint of the measured content only (relative paths, sizes, hashes), so the same data
    /// copied to another folder or machine keeps its fingerprint.
    /// </summary>
    public static string ContentFingerprint(DatasetManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var canonical = string.Join("\n", manifest.Files
            .OrderBy(f => f.RelativePath, StringComparer.Ordinal)
            .Select(f => $"{f.RelativePath}\t{f.Size}\t{f.Sha256.ToLowerInvariant()}"));
        return Sha256(Encoding.UTF8.GetBytes(canonical));
    }

    /// <summary>Manifest of the edited ramp of <paramref name="project"/> for the given experiments.</summary>
    public static DatasetManifest Create(AnalysisProject project, IReadOnlyList<int> experiments)
        => Build(project.Sample.DataRoot, experiments, project.Sample.ProcessNumber, CancellationToken.None);

    public Task<DatasetManifest> CreateInputManifestAsync(string dataRoot, IReadOnlyList<int> experiments, int processNumber, CancellationToken ct = default)
        => Task.Run(() => Build(dataRoot, experiments, processNumber, ct), ct);

    /// <summary>
    /// Every file a Bruker experiment contributes: the acquisition files at its top level (acqus,
    /// ser/fid, difflist, …) and the chosen processing (pdata/N). Other processings are left out
    /// because reprocessing them must not change the fingerprint of this calculation.
    /// </summary>
    static DatasetManifest Build(string dataRoot, IReadOnlyList<int> experiments, int processNumber, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(dataRoot) || !Directory.Exists(dataRoot))
            throw new DirectoryNotFoundException("Data folder not found: " + dataRoot);
        var root = Path.GetFullPath(dataRoot);
        var files = new List<DatasetFile>();
        foreach (var number in experiments.Distinct().Order())
        {
            ct.ThrowIfCancellationRequested();
            var experiment = Path.Combine(root, number.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (!Directory.Exists(experiment)) throw new DirectoryNotFoundException("Experiment folder not found: " + experiment);
            var selected = Directory.EnumerateFiles(experiment, "*", SearchOption.TopDirectoryOnly);
            var processing = Path.Combine(experiment, "pdata", processNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (Directory.Exists(processing)) selected = selected.Concat(Directory.EnumerateFiles(processing, "*", SearchOption.AllDirectories));
            foreach (var file in selected)
            {
                ct.ThrowIfCancellationRequested();
                files.Add(new DatasetFile
                {
                    RelativePath = Path.GetRelativePath(root, file).Replace('\\', '/'),
                    Size = new FileInfo(file).Length,
                    Sha256 = ComputeFileSha256(file),
                });
            }
        }
        return new DatasetManifest
        {
            RawDataRoot = root,
            Experiments = experiments.ToArray(),
            ProcessNumber = processNumber,
            Files = files.OrderBy(f => f.RelativePath, StringComparer.Ordinal).ToList(),
        };
    }

    /// <summary>Writes <paramref name="value"/> as JSON (atomically) and returns the SHA-256 of exactly the bytes written.</summary>
    public static async Task<string> WriteJsonAndHashAsync(string path, object value, CancellationToken ct = default)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, value?.GetType() ?? typeof(object), JsonDefaults.Options);
        var hash = Sha256(bytes);
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, ct).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return hash;
    }

    /// <summary>Appends one event as a single JSON line; earlier lines are never rewritten.</summary>
    public async Task AppendAuditAsync(string path, AuditEvent entry, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var line = JsonSerializer.Serialize(entry, CompactOptions) + "\n";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await AuditGate.WaitAsync(ct).ConfigureAwait(false);
        try { await File.AppendAllTextAsync(path, line, ct).ConfigureAwait(false); }
        finally { AuditGate.Release(); }
    }

    // JSON Lines needs one object per line: same conventions as JsonDefaults, without indentation.
    static readonly JsonSerializerOptions CompactOptions = new(JsonDefaults.Options) { WriteIndented = false };
}
