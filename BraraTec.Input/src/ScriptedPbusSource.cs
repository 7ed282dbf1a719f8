using BraraTec.Core;

namespace BraraTec.Input;

/// <summary>
/// Plays an input script into player 1 of a <see cref="PbusSource"/>. Each GetPbusData call is one
/// frame: it delivers the entry in force at the current frame and then moves one frame on.
/// <see cref="AdvanceTo"/> puts the script at the machine's frame.
/// </summary>
public sealed class ScriptedPbusSource : IPbusSource
{
    private readonly IReadOnlyList<InputScriptEntry> _entries;
    private long _frame;

    public ScriptedPbusSource(IReadOnlyList<InputScriptEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        _entries = entries;
    }

    /// <summary>The source the script writes into; its devices and format apply as usual.</summary>
    public PbusSource Source { get; } = new();

    public void AdvanceTo(long frame)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(frame);
        _frame = frame;
        Source[0] = StateAt(frame);
    }

    public int GetPbusData(Span<byte> destination)
    {
        Source[0] = StateAt(_frame);
        _frame++;
        return Source.GetPbusData(destination);
    }

    /// <summary>The last entry at or before the frame; empty before the first entry.</summary>
    private ControllerState StateAt(long frame)
    {
        int low = 0, high = _entries.Count - 1, selected = -1;
        while (low <= high)
        {
            int middle = low + (high - low) / 2;
            if (_entries[middle].Frame <= frame) { selected = middle; low = middle + 1; }
            else high = middle - 1;
        }

        return selected < 0 ? ControllerState.Empty : _entries[selected].State;
    }
}
