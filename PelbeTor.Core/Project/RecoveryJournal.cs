using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelbeTor.Core;

/// <summary>One saved working copy in a recovery journal.</summary>
public sealed class RecoveryEntry
{
    public string Id { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>SHA-256 of the serialized state; a copy whose bytes no longer match is treated as damaged.</summary>
    public string Hash { get; set; } = "";
}

/// <summary>The newest intact working copy of another (usually interrupted) session.</summary>
public sealed class RecoveryCandidate<T>
{
    public required RecoveryEntry Entry { get; init; }
    public required T State { get; init; }
    /// <summary>True when the newest copy was damaged and the preceding intact one was used.</summary>
    public bool UsedFallback { get; init; }
    public required string SessionDirectory { get; init; }
}

/// <summary>
/// Local undo/redo history and crash recovery of the working copy. Each session lives in
/// root/kind/&lt;session&gt;/ with one file per copy and an index (journal.json). A live session
/// holds an exclusive lock file, so a session that is "open" but unlocked was interrupted.
/// Original data and results are never touched: only working copies are written here.
/// </summary>
public sealed class RecoveryJournal<T> : IDisposable
{
    const string IndexFile = "journal.json", LockFile = "session.lock";
    const int MaximumEntries = 200;

    readonly JsonSerializerOptions _options;
    readonly string _directory;
    readonly object _sync = new();
    readonly List<RecoveryEntry> _entries = new();
    FileStream? _lock;
    int _cursor = -1;
    string _status = "open";

    public RecoveryJournal(string root, string kind, JsonSerializerOptions options)
    {
        _options = options;
        _directory = Path.Combine(root, kind, DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(_directory);
        _lock = new FileStream(Path.Combine(_directory, LockFile), FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        WriteIndex();
    }

    public IReadOnlyList<RecoveryEntry> Entries { get { lock (_sync) return _entries.ToArray(); } }
    public string? CurrentHash { get { lock (_sync) return _cursor >= 0 ? _entries[_cursor].Hash : null; } }
    public bool CanUndo { get { lock (_sync) return _cursor > 0; } }
    public bool CanRedo { get { lock (_sync) return _cursor >= 0 && _cursor < _entries.Count - 1; } }
    public RecoveryEntry? UndoTarget { get { lock (_sync) return _cursor > 0 ? _entries[_cursor - 1] : null; } }
    public RecoveryEntry? RedoTarget { get { lock (_sync) return CanRedoUnlocked ? _entries[_cursor + 1] : null; } }
    bool CanRedoUnlocked => _cursor >= 0 && _cursor < _entries.Count - 1;

    public string Hash(T state) => Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(state, _options)));

    /// <summary>
    /// Saves a copy unless it equals the current one. A new copy after an undo drops the redo branch,
    /// as in any editor.
    /// </summary>
    public async Task CaptureAsync(T state, string reason = "")
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, _options);
        var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        RecoveryEntry entry;
        lock (_sync)
        {
            ThrowIfDisposed();
            if (_cursor >= 0 && _entries[_cursor].Hash == hash) return;
            entry = new RecoveryEntry { Id = Guid.NewGuid().ToString("N"), CreatedUtc = DateTimeOffset.UtcNow, Reason = reason, Hash = hash };
        }
        await File.WriteAllBytesAsync(EntryPath(_directory, entry.Id), bytes).ConfigureAwait(false);
        string[] dropped;
        lock (_sync)
        {
            var redo = _entries.Skip(_cursor + 1).ToList();
            _entries.RemoveRange(_cursor + 1, _entries.Count - _cursor - 1);
            _entries.Add(entry);
            var overflow = Math.Max(0, _entries.Count - MaximumEntries);
            dropped = redo.Concat(_entries.Take(overflow)).Select(e => e.Id).ToArray();
            _entries.RemoveRange(0, overflow);
            _cursor = _entries.Count - 1;
            WriteIndex();
        }
        foreach (var id in dropped) TryDelete(EntryPath(_directory, id));
    }

    /// <summary>Reads a copy of this session and makes it the current one (the working copy now equals it).</summary>
    public T Read(string id)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            var index = _entries.FindIndex(e => e.Id == id);
            if (index < 0) throw new KeyNotFoundException("Unknown recovery entry " + id);
            var state = ReadEntry(_directory, _entries[index], _options)
                ?? throw new InvalidDataException("The recovery copy is damaged and cannot be restored.");
            _cursor = index;
            WriteIndex();
            return state;
        }
    }

    /// <summary>Marks an existing copy as the current one without reading it (the caller already holds its state).</summary>
    public Task SelectAsync(string id)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            var index = _entries.FindIndex(e => e.Id == id);
            if (index < 0) throw new KeyNotFoundException("Unknown recovery entry " + id);
            _cursor = index;
            WriteIndex();
        }
        return Task.CompletedTask;
    }

    /// <summary>Ends the session cleanly: it will not be offered as interrupted, only as a recent copy.</summary>
    public Task CloseAsync()
    {
        lock (_sync)
        {
            if (_lock is null) return Task.CompletedTask;
            _status = "closed";
            WriteIndex();
        }
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        lock (_sync) { _lock?.Dispose(); _lock = null; }
    }

    /// <summary>Sessions left open by a process that is gone, newest first, each with its newest intact copy.</summary>
    public static IReadOnlyList<RecoveryCandidate<T>> FindInterrupted(string root, string kind, JsonSerializerOptions options)
        => Candidates(root, kind, options, status => status == "open");

    /// <summary>Newest intact copies of other sessions (interrupted, acknowledged or closed), newest first.</summary>
    public static IReadOnlyList<RecoveryCandidate<T>> FindRecent(string root, string kind, JsonSerializerOptions options)
        => Candidates(root, kind, options, _ => true).Take(10).ToArray();

    /// <summary>The user decided about an interrupted session (restored or discarded): it is not offered again at start-up.</summary>
    public static async Task AcknowledgeAsync(RecoveryCandidate<T> candidate, string kind, JsonSerializerOptions options)
    {
        var index = await Task.Run(() => ReadIndex(candidate.SessionDirectory)).ConfigureAwait(false);
        if (index is null) return;
        await File.WriteAllTextAsync(Path.Combine(candidate.SessionDirectory, IndexFile),
            JsonSerializer.Serialize(index with { Status = "acknowledged" }, JsonDefaults.Options)).ConfigureAwait(false);
    }

    static IReadOnlyList<RecoveryCandidate<T>> Candidates(string root, string kind, JsonSerializerOptions options, Func<string, bool> status)
    {
        var folder = Path.Combine(root, kind);
        if (!Directory.Exists(folder)) return [];
        var found = new List<RecoveryCandidate<T>>();
        foreach (var session in Directory.EnumerateDirectories(folder))
        {
            var index = ReadIndex(session);
            if (index is null || !status(index.Status) || IsLive(session)) continue;
            // Newest first, skipping damaged copies so a crash during a write still leaves the previous one.
            var ordered = index.Entries.OrderByDescending(e => e.CreatedUtc).ToArray();
            for (int i = 0; i < ordered.Length; i++)
            {
                var state = ReadEntry(session, ordered[i], options);
                if (state is null) continue;
                found.Add(new RecoveryCandidate<T> { Entry = ordered[i], State = state, UsedFallback = i > 0, SessionDirectory = session });
                break;
            }
        }
        return found.OrderByDescending(c => c.Entry.CreatedUtc).ToArray();
    }

    static bool IsLive(string session)
    {
        var path = Path.Combine(session, LockFile);
        if (!File.Exists(path)) return false;
        try { using var probe = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); return false; }
        catch (IOException) { return true; }
    }

    static T? ReadEntry(string session, RecoveryEntry entry, JsonSerializerOptions options)
    {
        try
        {
            var bytes = File.ReadAllBytes(EntryPath(session, entry.Id));
            if (Convert.ToHexStringLower(SHA256.HashData(bytes)) != entry.Hash) return default;
            return JsonSerializer.Deserialize<T>(bytes, options);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { return default; }
    }

    static JournalIndex? ReadIndex(string session)
    {
        try { return JsonSerializer.Deserialize<JournalIndex>(File.ReadAllText(Path.Combine(session, IndexFile)), JsonDefaults.Options); }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    void WriteIndex()
        => AtomicFile.WriteAllText(Path.Combine(_directory, IndexFile),
            JsonSerializer.Serialize(new JournalIndex(_status, _cursor, _entries.ToArray()), JsonDefaults.Options));

    static string EntryPath(string session, string id) => Path.Combine(session, id + ".json");

    static void TryDelete(string path) { try { File.Delete(path); } catch (IOException) { } }

    void ThrowIfDisposed() { if (_lock is null) throw new ObjectDisposedException(nameof(RecoveryJournal<T>)); }

    sealed record JournalIndex(string Status, int Cursor, RecoveryEntry[] Entries);
}
