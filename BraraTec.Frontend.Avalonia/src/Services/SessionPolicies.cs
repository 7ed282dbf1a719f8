namespace BraraTec.Frontend.Avalonia;

/// <summary>
/// Escape in the game view: the first press pauses and arms the quit, a second press while still
/// paused quits. Anything that resumes or leaves the game view disarms it.
/// </summary>
internal sealed class EscapeQuitPolicy
{
    private bool _armed;

    public bool ShouldQuit(bool running)
    {
        if (_armed && !running)
        {
            return true;
        }

        _armed = true;
        return false;
    }

    public void Disarm() => _armed = false;
}

/// <summary>
/// Pause on focus loss: only a game this policy paused is resumed when focus returns, so a game
/// the user paused stays paused.
/// </summary>
internal sealed class FocusPausePolicy
{
    private bool _pausedByFocus;

    /// <summary>True when the running game should pause now.</summary>
    public bool OnDeactivated(bool pauseOnFocusLoss, bool running)
    {
        if (!pauseOnFocusLoss || !running)
        {
            return false;
        }

        _pausedByFocus = true;
        return true;
    }

    /// <summary>True when the game paused by focus loss should resume now.</summary>
    public bool OnActivated(bool running)
    {
        bool resume = _pausedByFocus && !running;
        _pausedByFocus = false;
        return resume;
    }

    /// <summary>Forgets a focus pause, e.g. after the user started or stopped the game.</summary>
    public void Clear() => _pausedByFocus = false;
}
