/*
 * Runs local CPU inference through LLamaSharp for an assistant. It picks one of several sibling
 * model package directories from the input's evidence kinds, checks that package's manifest and
 * file hashes, then produces a JSON selection constrained by a grammar. AskAsync takes a one-slot
 * semaphore, routes with ResolveModelDirectory and validates with ValidateModelAsync. It then
 * reuses or reloads the cached weights, packs evidence to a token budget, prefills the prompt in
 * chunks and greedily samples under the grammar from GrammarFor. InspectAvailabilityAsync runs the
 * same routing and validation without loading weights. The cached weights, manifest, loaded
 * directory and disposed flag change only while the semaphore is held.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelbeTor.Core;
using LLama;
using LLama.Common;
using LLama.Native;
using LLama.Sampling;

namespace ResinDrareDex.LocalAI;

public sealed class NativeAssistant : IAsyncDisposable
{
    /// <summary>
    /// Package directory names double as manifest ids. Routing compares the last segment of the
    /// configured directory against these, and validation accepts only these ids; ProjectionModelId
    /// is the same string as CurrentModelId.
    /// </summary>
    public const string CurrentModelId = "beatrix-qwen3-0.6b-v8-q8";
    public const string ProjectionModelId = CurrentModelId;
    public const string ImpurityModelId = "beatrix-qwen3-0.6b-v9-q8";
    public const string LegacyWindowModelId = "beatrix-qwen3-0.6b-v6-q8";
    public const string PreviousModelId = "beatrix-qwen3-0.6b-v5-q8";
    public const string LegacyMethodModelId = "resinatonce-qwen3-0.6b-methods-v2";
    public const string GeneralModelId = "resinatonce-qwen3-0.6b-lora-v1";
    public const string ReferenceModelId = "resinatonce-qwen3-0.6b-references-v3";
    static NativeAssistant()
    {
        // Without an explicit callback, llama.cpp may write CPU diagnostics to
        // stderr — including before we set thread limits — which looks like a
        // startup crash and is not friendly in Immediate Window. Forward
        // warnings and errors to the debugger trace only; suppress probe spam.
        NativeLogConfig.llama_log_set((level, message) =>
        {
            // Info and debug output is dropped entirely; warnings and errors reach Trace under the
            // category ResinDrareDex.LocalAI.
            if (level is LLamaLogLevel.Warning or LLamaLogLevel.Error)
                System.Diagnostics.Trace.WriteLine(message, nameof(ResinDrareDex) + "." + nameof(LocalAI));
        });
    }
    /// <summary>
    /// Held as a full path: its file name selects the package kind, and its parent directory holds
    /// the sibling packages that routing can switch to.
    /// </summary>
    private readonly string _directory;
    private readonly bool _routeDomains;
    /// <summary>
    /// Serializes AskAsync and DisposeAsync, so the weights cannot be disposed or swapped while a
    /// generation is using them.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Together with _manifest.Sha256, this decides whether the cached weights can serve the
    /// directory chosen for the next question.
    /// </summary>
    private string? _loadedDirectory;
    private LLamaWeights? _weights;
    private LocalModelManifest? _manifest;
    private bool _disposed;

    public NativeAssistant(string directory, bool routeDomains = true)
    { _directory = Path.GetFullPath(directory); _routeDomains = routeDomains; }
    private bool IsSpecialistPackage => Path.GetFileName(_directory) == LegacyMethodModelId;
    private bool IsWindowPackage => Path.GetFileName(_directory) == CurrentModelId || Path.GetFileName(_directory) == LegacyWindowModelId;
    private string PreviousDirectory => Path.Combine(Path.GetDirectoryName(_directory)!, PreviousModelId);
    private string ImpurityDirectory => Path.Combine(Path.GetDirectoryName(_directory)!, ImpurityModelId);
    private string GeneralDirectory => Path.Combine(Path.GetDirectoryName(_directory)!, GeneralModelId);
    private string ReferenceDirectory => Path.Combine(Path.GetDirectoryName(_directory)!, ReferenceModelId);
    /// <summary>
    /// Installed means the configured package has model.json. When routing is on, a method package
    /// also needs general and reference siblings, and a window package also needs the
    /// previous-version sibling.
    /// </summary>
    public bool IsInstalled => File.Exists(Path.Combine(_directory, "model.json"))
        && (!_routeDomains || !IsSpecialistPackage ||
            (File.Exists(Path.Combine(GeneralDirectory, "model.json")) &&
             File.Exists(Path.Combine(ReferenceDirectory, "model.json")))) &&
        (!_routeDomains || !IsWindowPackage || File.Exists(Path.Combine(PreviousDirectory, "model.json")));
    /// <summary>
    /// Window questions are recognised either by a window or projection guidance evidence kind, or
    /// by the context's exact, case-sensitive prefix.
    /// </summary>
    public static bool UsesWindowSpecialist(AssistantInput input) => input.Evidence.Any(d => d.Kind == "beatrix_window_guidance" || d.Kind == "local_projection_guidance") ||
                                                                     input.Context.StartsWith("Read-only secondary window:", StringComparison.Ordinal);
    public static bool UsesImpuritySpecialist(AssistantInput input) => input.Evidence.Any(d => d.Kind == "local_impurity_guidance");

    public static bool UsesMethodSpecialist(AssistantInput input) =>
        input.Evidence.Any(d => d.Kind == "original_inversion_guidance");

    /// <summary>
    /// Method guidance takes precedence: input carrying both inversion and reference guidance is
    /// treated as a method question, not a reference one.
    /// </summary>
    public static bool UsesReferenceSpecialist(AssistantInput input) =>
        !UsesMethodSpecialist(input) && input.Evidence.Any(d => d.Kind == "original_reference_guidance");

    /// <summary>
    /// With routing off, this always returns _directory. Example: a method package receiving
    /// reference evidence without inversion evidence goes to ReferenceDirectory. A window package
    /// receiving non-window input falls back to PreviousDirectory.
    /// </summary>
    private string ResolveModelDirectory(AssistantInput input)
    {
        string destination = _routeDomains && IsSpecialistPackage && !UsesMethodSpecialist(input)
            ? (UsesReferenceSpecialist(input) ? ReferenceDirectory : GeneralDirectory)
            : _directory;
        if (_routeDomains && IsWindowPackage && !UsesWindowSpecialist(input)) destination = PreviousDirectory;
        // Applies to every package kind while routing is on: impurity evidence throws unless the
        // release policy approves the fine-tuned weights, before any directory is returned.
        if (_routeDomains && UsesImpuritySpecialist(input) && !ImpurityReleasePolicy.FineTunedWeightsApproved)
            throw new InvalidDataException("Impurity fine-tune failed the frozen release gate; use the documentary lookup, not these weights.");
        // Runs after the fallback above, so impurity input sent to a window package reaches the
        // impurity sibling even when it carries no window evidence.
        if (_routeDomains && IsWindowPackage && UsesImpuritySpecialist(input)) destination = ImpurityDirectory;
        return destination;
    }

    public async Task<LocalAssistantAvailability> InspectAvailabilityAsync(AssistantInput input, CancellationToken cancellationToken = default)
    {
        // Starts at the configured package so that, if routing itself throws (for example at the
        // impurity release gate), the unavailable result still names a directory.
        string directory = _directory;
        try
        {
            // ObjectDisposedException is not among the caught types, so disposal propagates
            // instead of being reported as unavailability.
            ObjectDisposedException.ThrowIf(_disposed, this);
            directory = ResolveModelDirectory(input);
            // Readiness evaluates the selected specialist package.
            var (manifest, proof) = await ValidateModelAsync(directory, input, cancellationToken).ConfigureAwait(false);
            // Reports ready without loading weights; receipt hashes appear only when validation
            // produced a runtime proof.
            return new LocalAssistantAvailability(true, true, manifest.Id, "Verified local CPU model; inference has not yet run.", proof?.ReceiptSha256, proof?.RuntimeKnowledgeSha256, proof is not null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of being reported as an unavailable model.
            throw;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            // The id falls back to the directory name because the manifest may not have parsed;
            // installed reflects only whether model.json exists there.
            return new LocalAssistantAvailability(File.Exists(Path.Combine(directory, "model.json")), false, Path.GetFileName(directory), exception.Message, null, null, false);
        }
    }

    private async Task<(LocalModelManifest Manifest, RuntimeCompatibilityProof? Proof)> ValidateModelAsync(string directory, AssistantInput input, CancellationToken ct)
    {
        // Validate the installed package unconditionally before any runtime
        // state (scientific equivalence, runtime proof receipt) is consulted.
        // This prevents amended checkpoints from bypassing existing gates.
        string manifestText = await File.ReadAllTextAsync(Path.Combine(directory, "model.json"), ct).ConfigureAwait(false);
        // Malformed JSON throws JsonException, which callers of InspectAvailabilityAsync see as
        // unavailability; a literal JSON null becomes the missing-manifest error.
        var manifest = JsonSerializer.Deserialize<LocalModelManifest>(
                       manifestText, LocalAssistantContract.JsonOptions)
                       ?? throw new InvalidDataException("Missing local model manifest.");
        // File must be a bare .gguf name, so Path.Combine stays inside the package. Example:
        // "weights/m.gguf" fails because GetFileName returns "m.gguf".
        if (manifest.Id is not (GeneralModelId or CurrentModelId or ImpurityModelId or LegacyWindowModelId or PreviousModelId or LegacyMethodModelId or ReferenceModelId) ||
            manifest.ChemicalValidation || !manifest.FineTuned ||
            manifest.ScientificKnowledgeSha256 != ScientificHelpKnowledge.Sha256 ||
            string.IsNullOrWhiteSpace(manifest.File) || Path.GetFileName(manifest.File) != manifest.File ||
            !manifest.File.EndsWith(".gguf", StringComparison.Ordinal))
            throw new InvalidDataException("Incompatible model or knowledge version; use a matched, versioned model package.");

        // A proof is requested only for the current and previous ids; every other id gets null. A
        // non-null proof waives the window and convection checksum checks below.
        var proof = manifest.Id is CurrentModelId or PreviousModelId ? RuntimeCompatibility.Require(directory, manifest, input) : null;
        // Every beatrix id and the legacy method package must match the methods checksum, have
        // passed evaluation and ship a hashed evaluation report.
        if (manifest.Id is CurrentModelId or ImpurityModelId or LegacyWindowModelId or PreviousModelId or LegacyMethodModelId)
        {
            if (manifest.Id is CurrentModelId or ImpurityModelId or LegacyWindowModelId or PreviousModelId)
            {
                // Include per-domain fields on descendant packages so a cached
                // general or method package cannot satisfy beatrix coverage.
                if (manifest.DosyKnowledgeSha256 != DosyGuidance.Sha256 ||
                    manifest.ReferencesKnowledgeSha256 != ReferenceGuidance.Sha256)
                    throw new InvalidDataException("Beatrix knowledge checksum mismatch; use the matched package.");
            }
            // Only a current-id package can have a proof here, so for the impurity and legacy
            // window ids this window checksum is always enforced.
            if (manifest.Id is CurrentModelId or ImpurityModelId or LegacyWindowModelId &&
                manifest.WindowsKnowledgeSha256 != WindowGuidance.Sha256 &&
                proof is null)
                throw new InvalidDataException("Beatrix window-guidance checksum mismatch; use the matched package.");
            if (manifest.Id is CurrentModelId or ImpurityModelId &&
                manifest.ProjectionKnowledgeSha256 != ProjectionGuidance.Sha256)
                throw new InvalidDataException("Beatrix projection-guidance checksum mismatch; use the matched package.");
            if (manifest.Id == ImpurityModelId && (
                    manifest.ImpuritiesKnowledgeSha256 != ImpurityGuidance.Sha256 ||
                    manifest.ImpuritiesCatalogueSha256 != StructuralRegions.Corpus?.Sha256))
                throw new InvalidDataException("Beatrix impurity guidance/catalogue checksum mismatch; use the matched package.");
            if (manifest.MethodsKnowledgeSha256 != InversionGuidance.Sha256 || !manifest.EvaluationPassed)
                throw new InvalidDataException("Incompatible or untested method-guidance model.");
            await Verify("evaluation_report.json", manifest.EvaluationReportSha256, "Method-guidance evaluation checksum mismatch.");
        }

        if (manifest.Id == ReferenceModelId)
        {
            if (manifest.ReferencesKnowledgeSha256 != ReferenceGuidance.Sha256 || !manifest.EvaluationPassed)
                throw new InvalidDataException("Incompatible or untested reference-guidance model.");
            await Verify("evaluation_report.json", manifest.EvaluationReportSha256, "Reference-guidance evaluation checksum mismatch.");
        }

        // When routing is on, an impurity package must list a native evaluation hash, which forces
        // the native report check that follows.
        if (_routeDomains && manifest.Id == ImpurityModelId && string.IsNullOrWhiteSpace(manifest.NativeEvaluationReportSha256))
            throw new InvalidDataException("Impurity model native evaluation not completed; use the verified package.");

        // Any package listing a native report hash gets the report hashed first, then parsed, and
        // its passed flag must be true.
        if (manifest.NativeEvaluationReportSha256 is { Length: > 0 })
        {
            await Verify("native_evaluation_report.json", manifest.NativeEvaluationReportSha256, "Native evaluation checksum mismatch.");
            using var native = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(directory, "native_evaluation_report.json"), ct).ConfigureAwait(false));
            if (!native.RootElement.GetProperty("passed").GetBoolean())
                throw new InvalidDataException("Native model evaluation did not pass.");
        }

        // The full weights file is hashed on every validation, so each question and each
        // availability check rereads the whole .gguf.
        await Verify(manifest.File, manifest.Sha256, "Local model checksum mismatch.");
        await Verify("training_report.json", manifest.TrainingReportSha256, "Training provenance checksum mismatch.");
        // Applies only to convection-domain input on the four beatrix ids; a runtime proof waives
        // it.
        if (RuntimeCompatibility.Domain(input) == "convection" && manifest.Id is CurrentModelId or ImpurityModelId or LegacyWindowModelId or PreviousModelId &&
            manifest.ConvectionKnowledgeSha256 != ConvectionGuidance.Sha256 &&
            proof is null)
            throw new InvalidDataException("Convection guide changed since model training; use current documentary guidance without inference.");

        return (manifest, proof);

        // Convert.ToHexString yields uppercase hex and the comparison ignores case, so lowercase
        // manifest hashes match. A null expected hash never matches and fails with the given
        // message.
        async Task Verify(string file, string expected, string message)
        {
            await using FileStream stream = File.OpenRead(Path.Combine(directory, file));
            if (!Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false)).Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(message);
        }
    }

    public async Task<LocalAssistantAnswer> AskAsync(AssistantInput input, bool advanced, CancellationToken cancellationToken,
        int? threadLimit = null)
    {
        // If cancellation strikes here, WaitAsync throws before the try, so the finally never
        // releases a slot that was not taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The CPU-bound tokenizing and decoding runs on the thread pool, and the gate stays
            // held until it finishes.
            return await Task.Run(async () =>
            {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // Route first (path layout only), then validate the SELECTED
                // model. Scientific equivalence and the runtime proof receipt
                // are gated here, never rejected merely because the documentary
                // beatrix package is already loaded.
                string directory = ResolveModelDirectory(input);
                var (manifest, proof) = await ValidateModelAsync(directory, input, cancellationToken).ConfigureAwait(false);
                // Cached weights are dropped when routing picks a different directory (compared
                // case-insensitively) or the manifest's weight hash changed. Example: a window
                // package alternating between window and non-window questions reloads on each
                // switch.
                if (_weights is not null &&
                    (!string.Equals(directory, _loadedDirectory, StringComparison.OrdinalIgnoreCase) ||
                     _manifest?.Sha256 != manifest.Sha256))
                {
                    _weights.Dispose();
                    _weights = null;
                    _manifest = null;           // never pair an old manifest with new weights
                    _loadedDirectory = null;
                }
                if (_weights is null)
                {
                    _manifest = manifest;      // validated above (beatrix or general)
                    _weights = await LLamaWeights.LoadFromFileAsync(Parameters(Path.Combine(directory, _manifest.File), advanced, threadLimit),
                                               token: cancellationToken).ConfigureAwait(false);
                    _loadedDirectory = directory;
                }
                // Rebuilt on each call because advanced and threadLimit can differ from the values
                // used when the weights were loaded; these govern the new context's threads.
                var modelParameters = Parameters(Path.Combine(directory, _manifest!.File), advanced, threadLimit);
                // Evidence is measured with the loaded vocabulary against a 3800-token budget,
                // which sits under the 4096-token context set in Parameters.
                PackedAssistantInput packed = AssistantEvidencePacking.Pack(
                    input, p => _weights.Tokenize(p, false, true, Encoding.UTF8).Length, 3800);
                var packedInput = packed.Input;
                string prompt = LocalAssistantContract.Prompt(packedInput);
                LLamaToken[] promptTokens = _weights.Tokenize(prompt, false, true, Encoding.UTF8);
                // Full serial greedy decoding is deterministic, but its sampling
                // RNG/thread seed varies between launches.  Pin the assistant's
                // one stochastic primitive for reproducible schema conformance.
                // Adds the workspace evidence contract to the GBNF root.
                using var sampler = new DefaultSamplingPipeline { Temperature = 0, Seed = 210926, Grammar = new Grammar(GrammarFor(packedInput), "root") };
                cancellationToken.ThrowIfCancellationRequested();
                // A fresh context is created per question; only the weights are cached, so no KV
                // state carries over between questions.
                using var context = _weights.CreateContext(modelParameters);
                var batch = new LLamaBatch();
                // Smaller prefill chunks under a thread limit keep
                // cancellation responsive.
                int chunk = threadLimit is { } ? 64 : 128;
                // Example: a 300-token prompt with chunk 128 decodes positions 0–127, 128–255 and
                // 256–299. Only position 299 requests logits, and the first Sample reads them.
                for (int offset = 0; offset < promptTokens.Length; offset += chunk)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    batch.Clear();
                    int end = Math.Min(offset + chunk, promptTokens.Length);
                    for (int i = offset; i < end; i++) batch.Add(promptTokens[i], i, LLamaSeqId.Zero, i == promptTokens.Length - 1);
                    var decode = await context.DecodeAsync(batch, cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (decode != DecodeResult.Ok) throw new InvalidDataException("Local prefill failed: " + decode);
                }
                sampler.Reset();
                var decoder = new StreamingTokenDecoder(context) { DecodeSpecialTokens = false };
                var output = new StringBuilder();
                // Generation stops at 180 tokens even without an end token; whatever accumulated
                // is then validated.
                for (int generated = 0; generated < 180; generated++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // TokenCount - 1 selects the last token in the current batch: after prefill
                    // that is the final prompt token, and afterwards it is the single token just
                    // decoded.
                    LLamaToken token = sampler.Sample(context.NativeHandle, batch.TokenCount - 1);
                    if (token.IsEndOfGeneration(_weights.Vocab))
                        break;
                    decoder.Add(token);
                    output.Append(decoder.Read());
                    if (output.Length > 4096)
                        throw new InvalidDataException("Oversized local response.");
                    batch.Clear();
                    // Positions continue after the prompt, so the first generated token sits at
                    // promptTokens.Length.
                    batch.Add(token, promptTokens.Length + generated, LLamaSeqId.Zero, true);
                    var result = await context.DecodeAsync(batch, cancellationToken).ConfigureAwait(false);
                    if (result != DecodeResult.Ok)
                        throw new InvalidDataException("Local generation failed: " + result);
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Label answers (and their native receipt hash) with the
                // model that was actually answered from.
                string text = output.ToString().Trim();
                // Validation uses the packed input, the same one the grammar was built from, not
                // the original input.
                var selection = LocalAssistantContract.Validate(text, packedInput);
                return new LocalAssistantAnswer(
                    input, selection, text,
                    _manifest.Id, _manifest.Sha256,
                    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(prompt))),
                    clock.Elapsed.TotalSeconds, promptTokens.Length, modelParameters.Threads ?? 1,
                    proof?.ReceiptSha256, proof?.RuntimeKnowledgeSha256, proof is not null,
                    packed.Mode, packed.FullEvidenceSha256);
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Threads is clamped to half the processors, from 1 up to the cap. Example: 16 processors give
    /// 4, or 8 when advanced; threadLimit 2 gives 2. threadLimit must be at least 1, or Math.Clamp
    /// throws for max below min.
    /// </summary>
    private static ModelParams Parameters(string path, bool advanced, int? threadLimit) => new(path)
    {
        ContextSize = 4096,
        GpuLayerCount = 0,
        LoadMode = LLamaLoadMode.MemoryMap,
        Threads = Math.Clamp(Environment.ProcessorCount / 2, 1, threadLimit ?? (advanced ? 8 : 4)),
        BatchThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, threadLimit ?? (advanced ? 8 : 4)),
        BatchSize = 512,
        UBatchSize = 128,
    };

    /// <summary>
    /// The root always permits abstaining; evidence and candidate reviews are added only when ids
    /// exist. Eligible candidates are in the candidate or weak_feature state with no
    /// laboratory_conflict warning. Example: one evidence id and no eligible candidates gives "root
    /// ::= abstain | reviewe".
    /// </summary>
    public static string GrammarFor(AssistantInput input)
    {
        var evidenceIds = input.Evidence.Select(d => d.Id).ToArray();
        var candidateIds = input.Candidates.Where(c => c.State is "candidate" or "weak_feature" && !c.Warnings.Contains("laboratory_conflict")).Select(c => c.Id).ToArray();
        // Keys are fixed in the order evidence_ids, candidate_ids, status. The status is
        // serialized twice: once to get the JSON text with quotes, and again to make a GBNF
        // literal that matches those quotes.
        static string Body(string evidenceRule, string candidateRule, string status) =>
            "\"{\" ws " + Q("\"evidence_ids\"") + " ws \":\" ws " + evidenceRule + " ws \",\" ws " + Q("\"candidate_ids\"") + " ws \":\" ws " + candidateRule + " ws \",\" ws " + Q("\"status\"") + " ws \":\" ws " + Q(JsonSerializer.Serialize(status)) + " ws \"}\"";
        string grammar = "root ::= abstain" + (evidenceIds.Length == 0 ? "" : " | reviewe") + (candidateIds.Length == 0 ? "" : " | reviewc") + "\n" +
        "abstain ::= " + Body("empty", "empty", "insufficient_evidence") + "\nempty ::= \"[\" ws \"]\"\nws ::= [ \\t\\n\\r]*\n";
        // Reviewe requires at least one evidence id; candidate ids are optional, and the rule
        // collapses to "[]" when none are eligible.
        if (evidenceIds.Length != 0) grammar += "reviewe ::= " + Body("evidence", "optionalcandidates", "review") + "\n" +
            Arr("evidence", evidenceIds, true) + Arr("optionalcandidates", candidateIds);
        // Reviewc requires at least one candidate and forces an empty evidence array.
        if (candidateIds.Length != 0) grammar += "reviewc ::= " + Body("empty", "candidates", "review") + "\n" + Arr("candidates", candidateIds, true);
        return grammar;
    }

    public async ValueTask DisposeAsync()
    {
        // Not cancellable: disposal waits for any in-flight AskAsync. The _disposed flag makes
        // repeated calls harmless.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed) return;
            _disposed = true;
            _weights?.Dispose();
            _weights = null;
        }
        finally
        {
            _gate.Release();
        }
    }
    /// <summary>
    /// JSON string escaping doubles as GBNF terminal quoting.
    /// </summary>
    internal static string Q(string value) => JsonSerializer.Serialize(value);
    /// <summary>
    /// Duplicates are removed first. A required array holds 1 to 3 items and an optional one 0 to
    /// 3, and each item is any listed id, so the grammar itself does not prevent repeats. Example:
    /// values a, a, b give the items a and b.
    /// </summary>
    internal static string Arr(string name, IEnumerable<string> values, bool required = false)
    {
        var items = values.Distinct().ToArray();
        if (items.Length == 0) return name + " ::= \"[\" ws \"]\"\n";
        string item = name + "item";
        return name + " ::= \"[\" ws (" + item + " (ws \",\" ws " + item + ")? (ws \",\" ws " + item + ")?)" + (required ? "" : "?") + " ws \"]\"\n" +
               item + " ::= " + string.Join(" | ", items.Select(id => Q(JsonSerializer.Serialize(id)))) + "\n";
    }
}
