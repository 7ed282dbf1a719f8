namespace BraraTec.Input;

/// <summary>
/// Records player-1 input as an input script (see <see cref="InputScript"/>), stamped with the
/// machine's executed frame count. Only changes are kept, so each entry holds until the next.
/// </summary>
public sealed class InputRecorder
{
    private readonly List<InputScriptEntry> _entries = [];
    private long _firstFrame = -1;
    private long _endFrame;

    public int EntryCount => _entries.Count;

    /// <summary>Frames covered from the first recorded frame to the last.</summary>
    public long Frames => _firstFrame < 0 ? 0 : _endFrame - _firstFrame;

    public void Record(long frame, ControllerState state)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(frame);
        if (_firstFrame < 0)
        {
            _firstFrame = frame;
        }

        _endFrame = Math.Max(_endFrame, frame + 1);
        if (_entries.Count == 0 || (_entries[^1].State != state && frame > _entries[^1].Frame))
        {
            _entries.Add(new InputScriptEntry(checked((int)frame), state));
        }
        else if (frame == _entries[^1].Frame)
        {
            _entries[^1] = _entries[^1] with { State = state };
        }
    }

    /// <summary>
    /// Restarts the timeline at <paramref name="frame"/> after a state load: input recorded at or
    /// after it is dropped, so the recording follows the restored machine.
    /// </summary>
    public void ResetTimeline(long frame)
    {
        _entries.RemoveAll(entry => entry.Frame >= frame);
        _endFrame = Math.Min(_endFrame, frame);
        if (_entries.Count == 0)
        {
            _firstFrame = -1;
            _endFrame = 0;
        }
    }

    public void Save(string path) => InputScript.Save(path, _entries);

    public static string FormatButtons(ControllerButton buttons) => PbusDecoder.FormatButtons(new ControllerState(buttons));
}
