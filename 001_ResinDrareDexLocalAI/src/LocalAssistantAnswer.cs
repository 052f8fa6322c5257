/*
 * Packs one local assistant reply into an immutable record: its input, its selection, the raw
 * JSON, the model identity and hash strings, elapsed time, and token and thread counts.
 */
using PelbeTor.Core;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ResinDrareDex.LocalAI;

/// <summary>
/// The last five parameters have defaults, so a caller may omit them: the three hash strings stay
/// null, CurrentGuidanceAdapted is false, and EvidenceMode is "full-documents".
/// </summary>
public sealed record LocalAssistantAnswer(
    AssistantInput Input,
    AssistantSelection Selection,
    string RawJson,
    string ModelId,
    string ModelSha256,
    string PromptSha256,
    double ElapsedSeconds,
    int PromptTokens,
    int Threads,
    string? CompatibilitySha256 = null,
    string? RuntimeKnowledgeSha256 = null,
    bool CurrentGuidanceAdapted = false,
    string EvidenceMode = "full-documents",
    string? FullEvidenceSha256 = null);
