/*
 * Packs an assistant input for the local model. If the full prompt fits the token budget it is
 * sent unchanged; otherwise each evidence document is replaced by an index entry holding a notice
 * and a hash of that document. If even the index is over budget, it throws rather than drop any
 * evidence. The returned record carries a hash of the complete evidence list in either mode.
 */
using System.Text.Json;
using PelbeTor.Core;

namespace ResinDrareDex.LocalAI;
/// <summary>Packed local-model input and its full-evidence auditability.</summary>
public sealed record PackedAssistantInput(AssistantInput Input, string Mode, string FullEvidenceSha256);
/// <summary>Token-aware local inference packing. Full papers are never summarized or truncated to fit context.</summary>
public static class AssistantEvidencePacking
{
    public const string Version = "beatrix.document-index.v1";
    /// <summary>
    /// Keeps every document and its order and changes only Text and Source; Hash(d) covers the
    /// whole serialized document record, not just its text.
    /// </summary>
    public static AssistantInput Index(AssistantInput input) => input with { Evidence = input.Evidence.Select(d => d with { Text = (input.Language == "es" ? "Índice para seleccionar documentación. El texto científico completo se muestra desde la fuente, sin resumen ni truncado. Huella del documento completo: " : "Document-selection index. Full scientific text is displayed from its source, without summary or truncation. Full-document fingerprint: ") + Hash(d), Source = "source-sha256:" + Hash(d.Source) }).ToArray() };
    /// <param name="tokens">A tokenizer that counts the tokens of a prompt.</param>
    public static PackedAssistantInput Pack(AssistantInput input, Func<string, int> tokens, int maximum = 3800)
    {
        // Hashed before any packing, so the fingerprint always describes the full evidence,
        // whichever mode is returned.
        string evidence = Hash(input.Evidence);
        if (tokens(LocalAssistantContract.Prompt(input)) <= maximum) return new(input, "full-documents", evidence);
        AssistantInput index = Index(input);
        // The index has as many entries as the full evidence, so a failure here is reported
        // instead of being handled by dropping documents.
        return tokens(LocalAssistantContract.Prompt(index)) <= maximum ? new(index, "document-index", evidence) : throw new InvalidDataException("The complete document-selection index exceeds the local context. Narrow the question; no evidence IDs were silently discarded.");
    }
    /// <summary>
    /// Serializes with the contract's JSON options, so the same value gives the same bytes and the
    /// same hash on every call.
    /// </summary>
    private static string Hash<T>(T value) => RuntimeCompatibility.Hash(JsonSerializer.SerializeToUtf8Bytes(value, LocalAssistantContract.JsonOptions));
}
