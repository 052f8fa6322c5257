namespace PelbeTor.Core;

/// <summary>
/// When proactive analysis may start: a context must stay unchanged and the user idle for
/// <see cref="Stability"/>, starts are at least <see cref="MinimumInterval"/> apart, each context is
/// analysed once until asked again, and a failure backs off for <see cref="FailureBackoff"/>.
/// </summary>
public sealed class AdviceCadence(TimeSpan? stability = null, TimeSpan? minimumInterval = null, TimeSpan? failureBackoff = null)
{
    public TimeSpan Stability { get; } = stability ?? TimeSpan.FromSeconds(3);
    public TimeSpan MinimumInterval { get; } = minimumInterval ?? TimeSpan.FromSeconds(20);
    public TimeSpan FailureBackoff { get; } = failureBackoff ?? TimeSpan.FromMinutes(1);
    private readonly HashSet<string> _completed = new(StringComparer.Ordinal);
    private string? _key;
    private DateTimeOffset _stableSince = DateTimeOffset.MinValue, _lastStart = DateTimeOffset.MinValue, _blockedUntil = DateTimeOffset.MinValue;

    public void Observe(string key, DateTimeOffset now) { if (key != _key) { _key = key; _stableSince = now; } }
    public void Touch(DateTimeOffset interaction) { if (interaction > _stableSince) _stableSince = interaction; }
    public void ReviewAgain(string key) => _completed.Remove(key);
    public void Complete(string key) => _completed.Add(key);
    public void Failure(DateTimeOffset now) => _blockedUntil = now + FailureBackoff;

    public bool TryStart(string key, DateTimeOffset now)
    {
        if (key != _key || _completed.Contains(key) || now < _blockedUntil || now - _stableSince < Stability || now - _lastStart < MinimumInterval) return false;
        _lastStart = now;
        _completed.Add(key);
        return true;
    }
}
