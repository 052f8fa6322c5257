/*
 * Tests RecoveryJournal, which keeps JSON copies of a state under a root folder and a key ("resin"
 * here). One test walks undo and redo over captured copies and checks that equal copies are
 * skipped. The other shows how sessions end up interrupted, acknowledged or recent. Each test
 * instance gets its own temporary root, which Dispose deletes recursively.
 */
using PelbeTor.Core;

namespace PelbeTor.Tests.Project;

public sealed class RecoveryJournalTests : IDisposable
{
    sealed record State(string Text);
    readonly string _root = Path.Combine(Path.GetTempPath(), "pelbetor-recovery-" + Guid.NewGuid().ToString("N"));
    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task UndoRedoWalkTheCopiesAndEqualCopiesAreNotRepeated()
    {
        using var journal = new RecoveryJournal<State>(_root, "resin", JsonDefaults.Options);
        await journal.CaptureAsync(new State("a"), "start");
        // The repeated "a" adds no entry, so three captures leave two. The undo target then reads
        // back "a" and the redo target "b". The current hash matches a fresh hash of an equal "b"
        // state.
        await journal.CaptureAsync(new State("a"), "same");
        await journal.CaptureAsync(new State("b"), "edit");
        Assert.Equal(2, journal.Entries.Count);
        Assert.Equal("a", journal.Read(journal.UndoTarget!.Id).Text);
        Assert.True(journal.CanRedo);
        Assert.Equal("b", journal.Read(journal.RedoTarget!.Id).Text);
        Assert.Equal(journal.Hash(new State("b")), journal.CurrentHash);
    }

    [Fact]
    public async Task OnlySessionsNotClosedNorAcknowledgedAreInterrupted()
    {
        var closed = new RecoveryJournal<State>(_root, "resin", JsonDefaults.Options);
        await closed.CaptureAsync(new State("closed"));
        await closed.CloseAsync();
        var crashed = new RecoveryJournal<State>(_root, "resin", JsonDefaults.Options);
        // While the crashed journal is still open it is not reported as interrupted. It appears
        // only after Dispose without CloseAsync. Acknowledging removes it from that list, but
        // FindRecent still counts both sessions.
        await crashed.CaptureAsync(new State("crashed"));
        Assert.Empty(RecoveryJournal<State>.FindInterrupted(_root, "resin", JsonDefaults.Options));
        crashed.Dispose();
        var interrupted = Assert.Single(RecoveryJournal<State>.FindInterrupted(_root, "resin", JsonDefaults.Options));
        Assert.Equal("crashed", interrupted.State.Text);
        await RecoveryJournal<State>.AcknowledgeAsync(interrupted, "resin", JsonDefaults.Options);
        Assert.Empty(RecoveryJournal<State>.FindInterrupted(_root, "resin", JsonDefaults.Options));
        Assert.Equal(2, RecoveryJournal<State>.FindRecent(_root, "resin", JsonDefaults.Options).Count);
    }
}
