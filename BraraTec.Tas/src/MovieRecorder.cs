/*
 * Records PBUS packets frame by frame and builds a movie from them. MovieRecordingPbusSource
 * forwards each request to an inner source, clamps the count it reports, then hands exactly the
 * bytes written to a MovieRecorder, which checks the length and stores its own copy as one frame.
 * Build then wraps the stored frames in a Movie, taking the frame count and state flag from what
 * was actually recorded.
 */
using BraraTec.Core;
using BraraTec.Input;

namespace BraraTec.Tas;

/// <summary>Captures the packet delivered each frame.</summary>
public sealed class MovieRecorder
{
    private readonly List<byte[]> _frames = [];
    public int FrameCount => _frames.Count;
    public IReadOnlyList<byte[]> Frames => _frames;

    public void Record(ReadOnlySpan<byte> packet)
    {
        MovieFormat.ValidatePacketLength(packet.Length);
        // ToArray copies the span, so a caller reusing its buffer cannot change frames already
        // recorded.
        _frames.Add(packet.ToArray());
    }

    public void Clear() => _frames.Clear();

    /// <summary>Produce the finished movie; the header's frame count is recomputed from what was recorded.</summary>
    public Movie Build(MovieHeader header, byte[]? state = null)
    {
        ArgumentNullException.ThrowIfNull(header);
        // The with expression leaves the caller's header untouched; HasState is true only when a
        // state array is passed.
        return new Movie(header with { FrameCount = _frames.Count, HasState = state is not null }, _frames, state);
    }
}

/// <summary>Pass-through that records what the inner source produced.</summary>
public sealed class MovieRecordingPbusSource : IPbusSource
{
    public MovieRecordingPbusSource(IPbusSource inner, MovieRecorder recorder)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(recorder);
        _inner = inner;
        _recorder = recorder;
    }

    public IPbusSource Inner => _inner;
    public MovieRecorder Recorder => _recorder;

    public int GetPbusData(Span<byte> destination)
    {
        // Each call records exactly one frame, even when the inner source wrote nothing.
        int count = _inner.GetPbusData(destination);
        // Clamping keeps the slice in range: an inner result of -1 records an empty frame, and 300
        // against a 256-byte span records 256 bytes.
        if (count < 0) count = 0;
        else if (count > destination.Length) count = destination.Length;
        _recorder.Record(destination[..count]);
        return count;
    }

    private readonly IPbusSource _inner;
    private readonly MovieRecorder _recorder;
}
