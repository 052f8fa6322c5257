/*
 * Checks how AssistantRuntime schedules manual and background requests, with an injected inference
 * function in place of a model. The function receives the thread limit, which is null for manual
 * work, and Answer records it as Threads. Task completion sources and infinite delays hold
 * requests open, so the tests can control when work starts, is cancelled or is disposed.
 */
using PelbeTor.Core;
using ResinDrareDex.LocalAI;

namespace PelbeTor.Tests.LocalAI;

public sealed class RuntimeSchedulingTests
{
    private static readonly AssistantInput Input = new("en", "q", "test", [], []);
    private static LocalAssistantAnswer Answer(AssistantInput input, int? threads) =>
        new(input, new AssistantSelection([], [], "insufficient_evidence"), "{}", "injected", "00", "00", 0, 0, threads ?? 0);

    [Fact]
    public async Task ManualRequestRunsThroughTheInferenceFunction()
    {
        await using var runtime = new AssistantRuntime((input, advanced, token, limit) => Task.FromResult(Answer(input, limit)));
        var answer = await runtime.AskAsync(Input, advanced: false, background: false, CancellationToken.None);
        Assert.Equal("injected", answer.ModelId);
        Assert.Equal(0, answer.Threads); // manual work gets no thread limit
        Assert.False(runtime.ManualPending);
    }

    [Fact]
    public async Task BackgroundIsRefusedWhileManualIsPending()
    {
        var release = new TaskCompletionSource();
        await using var runtime = new AssistantRuntime(async (input, advanced, token, limit) => { await release.Task.WaitAsync(token); return Answer(input, limit); });
        // Not awaited: ManualPending must already be true by the time AskAsync hands back its
        // task.
        var manual = runtime.AskAsync(Input, false, false, CancellationToken.None);
        Assert.True(runtime.ManualPending);
        // The background request is refused with cancellation rather than queued behind the manual
        // one.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => runtime.AskAsync(Input, false, true, CancellationToken.None));
        release.SetResult();
        await manual;
    }

    [Fact]
    public async Task ManualCancelsRunningBackgroundAndGoesFirst()
    {
        var backgroundStarted = new TaskCompletionSource();
        await using var runtime = new AssistantRuntime(async (input, advanced, token, limit) =>
        {
            // Only background calls get a limit; they signal that they started, then wait until
            // their token is cancelled.
            if (limit is not null) { backgroundStarted.SetResult(); await Task.Delay(Timeout.Infinite, token); }
            return Answer(input, limit);
        });
        var background = runtime.AskAsync(Input, true, true, CancellationToken.None);
        // Waiting here ensures the background work is inside the inference function before the
        // manual request arrives.
        await backgroundStarted.Task;
        var manual = await runtime.AskAsync(Input, false, false, CancellationToken.None);
        Assert.Equal(0, manual.Threads);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => background);
    }

    [Fact]
    public async Task DisposalCancelsPendingWorkAndRefusesNewWork()
    {
        var started = new TaskCompletionSource();
        // Not wrapped in await using, because disposal itself is the step under test.
        var runtime = new AssistantRuntime(async (input, advanced, token, limit) => { started.SetResult(); await Task.Delay(Timeout.Infinite, token); return Answer(input, limit); });
        var manual = runtime.AskAsync(Input, false, false, CancellationToken.None);
        await started.Task;
        await runtime.DisposeAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => manual);
        // After disposal a new request fails with ObjectDisposedException rather than
        // cancellation.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => runtime.AskAsync(Input, false, false, CancellationToken.None));
    }
}
