using BraraTec.Input;

namespace BraraTec.Tas;

/// <summary>
/// Frame edits on a movie. Each returns a new movie; the final frame, PC and state hashes and the
/// emulated frame count no longer describe an edited movie, so they are cleared.
/// </summary>
public static class MovieEditor
{
    /// <summary>A new movie made of the first <paramref name="frame"/> frames, to record on from there.</summary>
    public static Movie Branch(Movie movie, int frame)
    {
        Movie trimmed = Trim(movie, frame);
        return new Movie(trimmed.Header with { CreatedUtc = new MovieHeader().CreatedUtc }, trimmed.Frames, trimmed.State);
    }

    public static Movie SetFrame(Movie movie, int frame, ControllerState[] controllers)
    {
        ArgumentNullException.ThrowIfNull(movie);
        ArgumentOutOfRangeException.ThrowIfNegative(frame);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(frame, movie.FrameCount);
        List<byte[]> frames = [.. movie.Frames];
        frames[frame] = Encode(frames[frame], controllers);
        return Rebuild(movie, frames);
    }

    /// <summary>Inserts a frame before <paramref name="frame"/> (at the end when it equals the frame count), in the packet layout of the frame before it.</summary>
    public static Movie InsertFrame(Movie movie, int frame, ControllerState[] controllers)
    {
        ArgumentNullException.ThrowIfNull(movie);
        ArgumentOutOfRangeException.ThrowIfNegative(frame);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(frame, movie.FrameCount);
        List<byte[]> frames = [.. movie.Frames];
        byte[] template = frames.Count == 0 ? EmptyPacket() : frames[Math.Max(frame - 1, 0)];
        frames.Insert(frame, Encode(template, controllers));
        return Rebuild(movie, frames);
    }

    public static Movie RemoveFrame(Movie movie, int frame)
    {
        ArgumentNullException.ThrowIfNull(movie);
        ArgumentOutOfRangeException.ThrowIfNegative(frame);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(frame, movie.FrameCount);
        List<byte[]> frames = [.. movie.Frames];
        frames.RemoveAt(frame);
        return Rebuild(movie, frames);
    }

    /// <summary>Keeps the first <paramref name="count"/> frames.</summary>
    public static Movie Trim(Movie movie, int count)
    {
        ArgumentNullException.ThrowIfNull(movie);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, movie.FrameCount);
        return Rebuild(movie, [.. movie.Frames.Take(count)]);
    }

    internal static Movie Rebuild(Movie movie, IReadOnlyList<byte[]> frames) => new(
        movie.Header with
        {
            FrameCount = frames.Count,
            EmulatedFrames = null,
            FinalFrameHash = null,
            FinalProgramCounter = null,
            FinalStateHash = null,
        },
        frames,
        movie.State);

    /// <summary>
    /// Writes the controllers into a copy of <paramref name="template"/>, keeping its layout: the
    /// pads it connects and any other devices on a chain stay as they were, so the game sees the
    /// same ports.
    /// </summary>
    internal static byte[] Encode(ReadOnlySpan<byte> template, ReadOnlySpan<ControllerState> controllers)
    {
        byte[] packet = template.ToArray();
        if (packet.Length >= 2 && packet[0] == 0x00 && packet[1] == 0x48)
        {
            Span<byte> encoded = stackalloc byte[PbusEncoder.PacketSize];
            PbusEncoder.Encode(controllers, encoded);
            for (int slot = 0; slot < PbusEncoder.MaxControllers && slot < controllers.Length; slot++)
            {
                // The same slot offsets as PbusEncoder: 2, 4, 6, 8, 10, then 14.
                int offset = slot < 5 ? 2 + slot * 2 : 14;
                if (PbusDecoder.IsConnected(packet, slot))
                {
                    encoded.Slice(offset, 2).CopyTo(packet.AsSpan(offset));
                }
            }

            return packet;
        }

        // A chain: walk it as PbusDecoder does and rewrite each joypad in place.
        int joypad = 0;
        int position = 0;
        while (position < packet.Length)
        {
            byte marker = packet[position];
            if (marker == PbusChainEncoder.PadByte)
                break;
            if (marker == 0x01 && position + 2 < packet.Length && packet[position + 1] == 0x7B && packet[position + 2] == 0x08) { position += 9; continue; }
            if (marker == 0x49) { position += 4; continue; }
            if (marker == 0x4D) { position += 5; continue; }
            if (marker == 0xC0) { position += 3; continue; }
            if ((marker & 0xC0) == 0 || position + 1 >= packet.Length)
                break;
            if (joypad < controllers.Length)
            {
                int at = position;
                PbusChainEncoder.WriteJoypad(controllers[joypad], packet, ref at);
            }

            joypad++;
            position += 2;
        }

        return packet;
    }

    /// <summary>The packet of a fresh input source: one pad, nothing pressed.</summary>
    private static byte[] EmptyPacket()
    {
        byte[] packet = new byte[PbusEncoder.PacketSize];
        PbusEncoder.Encode([ControllerState.Empty], packet);
        return packet;
    }
}
