/*
 * Holds two review-side types: an audit source record whose localized notice depends only on the
 * length of its original content hash, and an archive preparation that pairs an owning project, a
 * reference-only archive preparation and an editor stamp.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PelbeTor.App.Services;
using PelbeTor.App.ViewModels;
using PelbeTor.Core;

namespace PelbeTor.App.ViewModels;

/// <summary>Immutable audit locator for one current source under its own analysis context.</summary>
public sealed record ScientificReviewHistorySource(string Context, string OriginalContentHash, string Notice)
{
    /// <summary>
    /// The record's own Notice and Context are not used here.
    /// </summary>
    public string LocalizedNotice => SourceNotice(OriginalContentHash);
    /// <summary>
    /// Only length is tested: a 64-character hash selects the "checked" text; any other length,
    /// including empty, selects the read-only text.
    /// </summary>
    internal static string SourceNotice(string originalHash) =>
        originalHash.Length != 64
            ? ReferenceText.Pick(
                "Historial de solo lectura: no se han podido comprobar los originales. Abra la fuente de datos correspondiente para aplicar una revisión. Las revisiones y los resultados anteriores se conservan.",
                "Read-only history: the originals could not be checked. Open the corresponding data source to apply a review. Previous reviews and results are retained.")
            : ReferenceText.Pick(
                "Originales comprobados para este contexto. La aplicación vuelve a comprobarlos; la integridad no demuestra validación experimental.",
                "Originals checked for this context. Application checks them again; integrity does not demonstrate experimental validation.");
}

/// <summary>Fresh TTMS editor-archive skeleton verified after an explicit archive part has committed.</summary>
public sealed class ResinTtmsEditorArchivePreparation
{
    /// <summary>
    /// Stays null unless an initializer sets it.
    /// </summary>
    internal AnalysisProject Owner { get; init; } = null!;
    /// <summary>
    /// Defaults to a fresh instance, so it is never null when left unset.
    /// </summary>
    public ResinTtmsArchivePreparation ReferenceOnly { get; internal init; } = new();
    internal string EditorStamp { get; init; } = "";
}
