using System.IO;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>Where a family ppm–M calibration was measured.</summary>
public sealed record FamilyMapCalibrationContext
{
    public string Solvent { get; init; } = "";
    public string Nucleus { get; init; } = "1H";
    public string DataRoot { get; init; } = "";
    public string ExperimentExpression { get; init; } = "";
    public int ProcessNumber { get; init; }
}

/// <summary>One calibration point of a polymer family: a chemical shift and the molar mass assigned to it.</summary>
public sealed record FamilyMapCalibrationPoint(double Ppm, double MolarMass);

/// <summary>
/// One append-only revision of a family ppm–M calibration, derived from an experimental map whose
/// fingerprint it records; a revision may only follow an earlier one, never replace it.
/// </summary>
public sealed class FamilyMapCalibrationRevision
{
    public Guid RevisionId { get; set; } = Guid.NewGuid();
    public Guid? PreviousRevisionId { get; set; }
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Family { get; set; } = "";
    public FamilyMapCalibrationContext Context { get; set; } = new();
    public List<FamilyMapCalibrationPoint> Points { get; set; } = new();
    public string SourceMapHash { get; set; } = "";
    /// <summary>True when the source map was simulated; such revisions are never retained.</summary>
    public bool SourceSynthetic { get; set; }
    public string Reason { get; set; } = "";
    public string Actor { get; set; } = "";
    public string RevisionSha256 { get; set; } = "";

    /// <summary>The hash over every field but the hash itself.</summary>
    public string ComputeSha256()
    {
        var copy = Snapshot();
        copy.RevisionSha256 = "";
        return ReferenceHashing.Json(copy);
    }

    /// <summary>An independent deep copy, so later edits of the caller's object cannot change what was retained.</summary>
    public FamilyMapCalibrationRevision Snapshot(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return JsonSerializer.Deserialize<FamilyMapCalibrationRevision>(JsonSerializer.Serialize(this, JsonDefaults.Options), JsonDefaults.Options)!;
    }
}

public static class FamilyMapCalibration
{
    /// <summary>
    /// Checks an append-only history: unique ids, intact hashes, experimental sources only, points
    /// finite and positive in M, and every predecessor recorded earlier in the list.
    /// </summary>
    public static void ValidateCollection(IReadOnlyList<FamilyMapCalibrationRevision> revisions, CancellationToken ct = default)
    {
        var seen = new HashSet<Guid>();
        foreach (var revision in revisions)
        {
            ct.ThrowIfCancellationRequested();
            if (!seen.Add(revision.RevisionId))
                throw new InvalidDataException(ReferenceText.Pick("Revisión familiar duplicada.", "Duplicate family revision."));
            if (revision.PreviousRevisionId is { } previous && !seen.Contains(previous))
                throw new InvalidDataException(ReferenceText.Pick("La revisión familiar sigue a otra que no está antes en el historial.", "The family revision follows one that is not earlier in the history."));
            if (revision.SourceSynthetic || string.IsNullOrWhiteSpace(revision.SourceMapHash))
                throw new InvalidDataException(ReferenceText.Pick("La revisión familiar no procede de un mapa experimental.", "The family revision does not come from an experimental map."));
            if (revision.Points.Count == 0 || revision.Points.Any(p => !double.IsFinite(p.Ppm) || !double.IsFinite(p.MolarMass) || p.MolarMass <= 0))
                throw new InvalidDataException(ReferenceText.Pick("La revisión familiar tiene puntos inválidos.", "The family revision has invalid points."));
            if (revision.RevisionSha256 != revision.ComputeSha256())
                throw new InvalidDataException(ReferenceText.Pick("La revisión familiar cambió después de registrarse.", "The family revision changed after it was recorded."));
        }
    }

    /// <summary>Fingerprint of the experimental content of a map (recipe, spectra, encoding, measured D and factors), not its presentation.</summary>
    public static string SourceFingerprint(DosyMapResult map) => ScientificReliability.Hash(new
    {
        map.Project.Settings, map.Project.Sample, map.Options, map.Ppm, map.Spectra, map.BValuesSi, map.MeasuredD, map.Weights, map.Excluded,
        map.Calibration, map.ReferenceFactor, map.TemperatureFactor, map.OutputTemperatureK, map.InputManifestSha256
    });
}
