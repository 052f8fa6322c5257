/*
 * Runs local inference one call at a time, with manual requests taking priority over background
 * ones. A manual call raises a pending counter and cancels any registered background attempt. A
 * background call is refused while a manual call is pending or another background call is
 * registered, and it is checked again once it holds the semaphore. Each call links the caller's
 * token with a lifetime token that disposal cancels. Disposal waits for the semaphore before
 * disposing the native assistant, so that disposal never overlaps a running inference.
 */
namespace ResinDrareDex.LocalAI;
using PelbeTor.Core;

/// <summary>Per-app in-process lifetime with serialized inference and manual-first background work.</summary>
public sealed class AssistantRuntime : IAsyncDisposable
{
    private readonly SemaphoreSlim _serial = new(1);
    private readonly object _sync = new();
    private readonly NativeAssistant? _native;
    /// <summary>
    /// Arguments are the input, the advanced flag, the linked token, and an int? that is null for
    /// manual calls and 1 or 2 for background calls.
    /// </summary>
    private readonly Func<AssistantInput, bool, CancellationToken, int?, Task<LocalAssistantAnswer>> _infer;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Linked source of the single registered background attempt, kept so that a manual call can
    /// cancel it.
    /// </summary>
    private CancellationTokenSource? _background;
    /// <summary>
    /// Number of manual calls registered and not yet finished; it is read with Volatile and changed
    /// with Interlocked.
    /// </summary>
    private int _manual;
    private bool _disposed;
    /// <summary>Production runtime loaded from an explicit model path.</summary>
    public AssistantRuntime(string path) { _native = new(path, true); _infer = _native.AskAsync; }
    /// <summary>Dependency-injection seam used by tests and callers with an already prepared inference function.</summary>
    public AssistantRuntime(Func<AssistantInput, bool, CancellationToken, int?, Task<LocalAssistantAnswer>> inference) => _infer = inference;
    public bool ManualPending => Volatile.Read(ref _manual) > 0;
    /// <summary>
    /// An injected inference function has no native model, so it reports as installed.
    /// </summary>
    public bool IsInstalled => _native?.IsInstalled ?? true;
    public Task<LocalAssistantAvailability> InspectAvailabilityAsync(AssistantInput input, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        return _native is null
            ? Task.FromResult(new LocalAssistantAvailability(true, true, "injected-test-runtime", "Injected test runtime; not packaged inference.", null, null, false))
            : _native.InspectAvailabilityAsync(input, cancellationToken);
    }
    public async Task<LocalAssistantAnswer> AskAsync(AssistantInput input, bool advanced, bool background, CancellationToken token)
    {
        CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        try
        {
            // The disposed check, the counter and the background slot change together under one
            // lock, so registration cannot race with another call or with disposal.
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (background) { if (ManualPending || _background is not null) throw new OperationCanceledException("Manual work has priority", attempt.Token); _background = attempt; }
                else { Interlocked.Increment(ref _manual); _background?.Cancel(); }
            }
            try
            {
                await _serial.WaitAsync(attempt.Token).ConfigureAwait(false);
                try
                {
                    attempt.Token.ThrowIfCancellationRequested();
                    // A manual call may have registered while this background call was waiting for
                    // the semaphore.
                    if (background && ManualPending) throw new OperationCanceledException(attempt.Token);
                    // For example, an advanced background call passes 2, a plain background call
                    // passes 1, and a manual call passes null.
                    return await _infer(input, advanced, attempt.Token, background ? (advanced ? 2 : 1) : null).ConfigureAwait(false);
                }
                finally { _serial.Release(); }
            }
            finally { lock (_sync) { if (background && ReferenceEquals(_background, attempt)) _background = null; if (!background) Interlocked.Decrement(ref _manual); } }
        }
        finally { attempt.Dispose(); }
    }
    /// <summary>
    /// A second call returns early. Cancelling the lifetime token stops attempts in flight, and
    /// holding the semaphore waits out the current inference.
    /// </summary>
    public async ValueTask DisposeAsync() { lock (_sync) { if (_disposed) return; _disposed = true; _lifetime.Cancel(); } await _serial.WaitAsync().ConfigureAwait(false); try { if (_native is not null) await _native.DisposeAsync().ConfigureAwait(false); } finally { _serial.Release(); } }
}
