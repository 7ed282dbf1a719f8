/*
 * Times play sessions for one game at a time and adds each elapsed span to LibraryState by game ID
 * and path, then calls the optional persist callback. Start opens a session, Flush books the time
 * so far and restarts the clock, and Stop books the remainder and closes the session. The clock
 * can be supplied through the constructor.
 */
namespace BraraTec.Host;

/// <summary>Measures play sessions and stores only the elapsed time.</summary>
public sealed partial class LibraryPlaytimeTracker
{
    private readonly LibraryState _state;
    private readonly Action? _persist;
    private readonly Func<DateTime> _utcNow;
    private DateTime? _startedUtc;
    private string _gameId = string.Empty;
    private string _path = string.Empty;

    public LibraryPlaytimeTracker(LibraryState state, Action? persist = null, Func<DateTime>? utcNow = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        _state = state;
        _persist = persist;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public string CurrentPath => _path;

    public void Start(string gameId, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (IsTracking)
        {
            // Starting the same path again, ignoring case, keeps the running session; a different
            // path first closes the old one through Stop.
            if (string.Equals(_path, path, StringComparison.OrdinalIgnoreCase)) return;
            Stop();
        }
        _gameId = gameId?.Trim().ToUpperInvariant() ?? string.Empty;
        _path = path;
        _startedUtc = _utcNow();
    }

    /// <summary>Ends the current session and returns the recorded duration.</summary>
    public TimeSpan Stop()
    {
        if (_startedUtc == null) return TimeSpan.Zero;
        var elapsed = _utcNow() - _startedUtc.Value;
        _startedUtc = null;
        // Zero or negative spans, such as after the clock moves back, are not recorded, but
        // persist still runs.
        if (elapsed > TimeSpan.Zero)
            _state.AddPlaytime(_gameId, _path, elapsed);
        _persist?.Invoke();
        return elapsed;
    }

    /// <summary>Records elapsed time for an active game without ending its session.</summary>
    public TimeSpan Flush()
    {
        if (_startedUtc == null) return TimeSpan.Zero;
        var now = _utcNow();
        var elapsed = now - _startedUtc.Value;
        // Moving the start to now keeps flushed time from being counted twice. Example: start at
        // minute 0, Flush at minute 5 books 5 minutes, and Stop at minute 12 books 7 more.
        _startedUtc = now;
        if (elapsed > TimeSpan.Zero)
        {
            _state.AddPlaytime(_gameId, _path, elapsed);
            _persist?.Invoke();
        }
        return elapsed;
    }
}
