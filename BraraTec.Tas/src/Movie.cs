using BraraTec.Input;

namespace BraraTec.Tas;

/// <summary>A recorded input movie: the header, one raw PBUS packet per frame and the optional start state.</summary>
public sealed class Movie
{
    private readonly byte[][] _frames;

    public Movie(MovieHeader header, IReadOnlyList<byte[]> frames, byte[]? state)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(frames);
        // The list is copied, because a recorder keeps adding to its own.
        _frames = [.. frames];
        foreach (byte[] frame in _frames)
        {
            ArgumentNullException.ThrowIfNull(frame, nameof(frames));
            MovieFormat.ValidatePacketLength(frame.Length);
        }

        Header = header;
        State = state;
    }

    public MovieHeader Header { get; }

    public int FrameCount => _frames.Length;

    public IReadOnlyList<byte[]> Frames => _frames;

    /// <summary>The machine state the movie starts from, or null when it starts from the running machine.</summary>
    public byte[]? State { get; }

    public bool HasState => State is not null;

    /// <summary>The eight controller slots decoded from the frame's packet.</summary>
    public ControllerState[] GetControllers(int frame) => PbusDecoder.Decode(_frames[frame]);
}

/// <summary>
/// The movie file layout, little-endian: the magic "BRTMOVIE", an int32 byte count and the UTF-8
/// JSON <see cref="MovieHeader"/>, an int32 frame count, then per frame a uint16 length and the
/// PBUS packet, and last, only when the header has HasState, an int32 length and the start state.
/// </summary>
public static class MovieFormat
{
    public const string Magic = "BRTMOVIE";
    public const int Version = 1;

    /// <summary>The largest packet a frame holds: MADAM's PBUS queue and MoviePbusSource's buffer are 256 bytes.</summary>
    public const int MaxPacketLength = 256;

    public static void ValidatePacketLength(int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(length, MaxPacketLength);
    }
}
