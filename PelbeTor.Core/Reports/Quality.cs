using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>The sample selection currently open in the program, compared with what a saved result used.</summary>
public sealed record QualitySelection(string DataRoot, string ExperimentExpression, int ProcessNumber, string Reference);

/// <summary>One saved result in the scope of a quality audit, before it is audited.</summary>
public sealed record QualityScope(string Folder, string Sample, string Engine, string SavedReference, string CurrentReference,
    bool? SelectionMatches, bool? ReferenceApplied, bool TemperatureCorrected, double TemperatureK, double ReferenceTemperatureK, double TemperatureFactor);

/// <summary>Reads written quality audits (quality_audit.json with its .sha256) and runs the extended (MATLAB) audit.</summary>
public sealed class QualityAuditService
{
    /// <summary>
    /// The audit document, after checking the SHA-256 written beside it; an audit without its hash
    /// or with a different one is refused rather than shown.
    /// </summary>
    public static JsonElement LoadVerified(string path)
    {
        var bytes = File.ReadAllBytes(path);
        string hashPath = path + ".sha256";
        if (!File.Exists(hashPath)) throw new InvalidDataException(UiText.L("Falta la huella SHA-256 de la auditoría.", "The audit SHA-256 fingerprint is missing."));
        string expected = File.ReadAllText(hashPath).Trim().Split(' ', '\t')[0];
        if (!string.Equals(expected, Convert.ToHexString(SHA256.HashData(bytes)), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(UiText.L("La auditoría no coincide con su huella SHA-256: se ha modificado.", "The audit does not match its SHA-256 fingerprint: it was modified."));
        using var document = JsonDocument.Parse(bytes);
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException(UiText.L("La auditoría no es un objeto JSON.", "The audit is not a JSON object."));
        return document.RootElement.Clone();
    }

    /// <summary>The elements of a JSON array; null counts as empty, anything else is a malformed audit.</summary>
    public static IEnumerable<JsonElement> Items(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Array => value.EnumerateArray().ToArray(),
        JsonValueKind.Null => [],
        _ => throw new InvalidDataException(UiText.L("Se esperaba una lista en la auditoría.", "A list was expected in the audit."))
    };

    /// <summary>Runs the extended audit (reinversion and leave-one-out in MATLAB) and returns the written audit path.</summary>
    public Task<string> RunAsync(IEnumerable<string> sourceFolders, string matlabExecutable, string scientificCoreRoot, string outputRoot, IProgress<string>? progress, CancellationToken ct) => throw new NotImplementedException();
}

/// <summary>Audit of saved results only (no reinversion).</summary>
public static class SavedQualityAudit
{
    public static QualityScope[] Inspect(IEnumerable<string> folders, QualitySelection[]? current) => throw new NotImplementedException();
    public static Task<string> RunAsync(IEnumerable<string> folders, string outputRoot, QualitySelection[]? current, IProgress<string>? progress, CancellationToken ct) => throw new NotImplementedException();
}

/// <summary>One component of one signal as a report presents it.</summary>
public sealed record ComponentReportItem(string Signal, string Component, bool HasCompleteMoments, string MissingReasonEs, string MissingReasonEn, string CoverageEs, string CoverageEn)
{
    public string MissingMomentsReason(string language) => language == "es" ? MissingReasonEs : MissingReasonEn;
    public string DomainCoverageText(string language) => language == "es" ? CoverageEs : CoverageEn;
}

public static class ComponentReportPresentation
{
    /// <summary>The components of the resin results of <paramref name="entries"/>, in report order.</summary>
    public static IEnumerable<ComponentReportItem> Resin(IEnumerable<BatchReportEntry> entries) => throw new NotImplementedException();
}
