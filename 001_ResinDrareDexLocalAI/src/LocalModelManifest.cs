/*
 * Describes one local model as an immutable record holding its id, file, hash, base model and
 * revision, its fine-tuning and validation flags, and hash strings for related reports and
 * knowledge sets.
 */
using System.Text.Json;

namespace ResinDrareDex.LocalAI;

/// <summary>
/// Only the first nine values are required; EvaluationPassed defaults to false and each later hash
/// to null.
/// </summary>
public sealed record LocalModelManifest(
    string Id,
    string File,
    string Sha256,
    string BaseModel,
    string BaseRevision,
    bool FineTuned,
    string TrainingReportSha256,
    string ScientificKnowledgeSha256,
    bool ChemicalValidation,
    string? MethodsKnowledgeSha256 = null,
    string? EvaluationReportSha256 = null,
    bool EvaluationPassed = false,
    string? ReferencesKnowledgeSha256 = null,
    string? DosyKnowledgeSha256 = null,
    string? ConvectionKnowledgeSha256 = null,
    string? NativeEvaluationReportSha256 = null,
    string? WindowsKnowledgeSha256 = null,
    string? ProjectionKnowledgeSha256 = null,
    string? ImpuritiesKnowledgeSha256 = null,
    string? ImpuritiesCatalogueSha256 = null);
