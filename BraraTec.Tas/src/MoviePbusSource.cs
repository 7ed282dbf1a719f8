using BraraTec.Core;
using BraraTec.Input;

namespace BraraTec.Tas;

/// <summary>Feeds movie frames as PBUS data and keeps the packet last delivered.</summary>
public sealed class MoviePbusSource : IPbusSource
{
    public MoviePbusSource(Movie movie, int startFrame = 0)
    {
        ArgumentNullException.ThrowIfNull(movie);
        ArgumentOutOfRangeException.ThrowIfNegative(startFrame);
        // startFrame may equal FrameCount, which starts the source already finished with an empty
        // packet and cleared controllers.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(startFrame, movie.FrameCount);
        _movie = movie;
        _position = startFrame;
        // Loading the first packet up front lets CurrentPacket and CurrentControllers show the
        // frame about to be delivered before any GetPbusData call.
        if (startFrame < movie.FrameCount) SelectFrame(startFrame);
        CurrentControllers = _controllers;
    }

    public Movie Movie => _movie;
    public int FrameCount => _movie.FrameCount;
    /// <summary>Number of frames already delivered.</summary>
    public int Position => _position;
    public bool IsFinished => _position >= _movie.FrameCount;
    public ReadOnlyMemory<byte> CurrentPacket => _packet.AsMemory(0, _packetLength);
    /// <summary>The controllers as decoded from <see cref="CurrentPacket"/>.</summary>
    public ControllerState[] CurrentControllers { get; private set; }

    /// <summary>Jump to <paramref name="frame"/>, ready to deliver it next.</summary>
    public void Seek(int frame)
    {
        // Seeking to FrameCount is allowed and leaves the source finished; anything beyond throws.
        ArgumentOutOfRangeException.ThrowIfNegative(frame);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(frame, _movie.FrameCount);
        _position = frame;
        if (frame < _movie.FrameCount)
            SelectFrame(frame);
        else
        {
            // Past the end there is no packet, so the reported packet is emptied and every
            // controller reset to default.
            _packetLength = 0;
            Array.Clear(_controllers);
        }
    }

    /// <summary>Step back to the previous frame. False when already at the start.</summary>
    public bool StepBack()
    {
        // Stepping back from the end lands on the last frame, ready to deliver it again.
        if (_position == 0) return false;
        Seek(_position - 1);
        return true;
    }

    public int GetPbusData(Span<byte> destination)
    {
        // Once finished, every call returns zero bytes, zeroes the destination and clears the
        // controllers, so stale input is never re-sent.
        if (_position >= _movie.FrameCount)
        {
            destination.Clear();
            _packetLength = 0;
            Array.Clear(_controllers);
            return 0;
        }

        ReadOnlySpan<byte> packet = _movie.Frames[_position];
        // Position counts delivered frames, so it advances before decoding; CurrentPacket then
        // holds the frame just delivered, not the next one.
        _position++;
        packet.CopyTo(_packet);
        _packetLength = packet.Length;
        PbusDecoder.Decode(packet, _controllers);
        // A shorter destination truncates the copy, but the full packet is still kept and decoded.
        int count = Math.Min(packet.Length, destination.Length);
        packet[..count].CopyTo(destination);
        return count;
    }

    private void SelectFrame(int frame)
    {
        ReadOnlySpan<byte> packet = _movie.Frames[frame];
        packet.CopyTo(_packet);
        _packetLength = packet.Length;
        PbusDecoder.Decode(packet, _controllers);
    }

    private readonly Movie _movie;
    private int _packetLength, _position;
    private readonly ControllerState[] _controllers = new ControllerState[8];
    /// <summary>
    /// Packets are copied here without a length check; Movie refuses frames over
    /// MovieFormat.MaxPacketLength (256 bytes), so every copy fits.
    /// </summary>
    private readonly byte[] _packet = new byte[MovieFormat.MaxPacketLength];
}
