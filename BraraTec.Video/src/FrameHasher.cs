using System;
using BraraTec.Core;

namespace BraraTec.Video;

/// <summary>
/// A deterministic 32-bit FNV-1a hash of the application-independent BGRA output.
/// </summary>
public static class FrameHasher
{
    const uint FnvOffsetBasis = 0x811c9dc5u;
    const uint FnvPrime = 16777619u;

    public static uint Hash(VdlFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // The scratch buffer takes the frame's own size, so the hash covers exactly the source
        // pixels.
        var scratch = new FrameBuffer(frame.SourceWidth, frame.SourceHeight);
        FrameAssembler.Assemble(frame, scratch, scratch.Width, scratch.Height);
        return HashBgra(scratch.PixelSpan);
    }

    /// <summary>Hashes rendered BGRA bytes.</summary>
    public static uint HashBgra(ReadOnlySpan<byte> pixels) => HashBytes(pixels);

    public static uint HashBytes(ReadOnlySpan<byte> bytes)
    {
        uint hash = FnvOffsetBasis;
        foreach (byte value in bytes)
            hash = (hash ^ value) * FnvPrime;
        return hash;
    }

    /// <summary>
    /// Hashes XRGB8888 pixels in the same byte order as <see cref="HashBgra"/>.
    /// <c>stride</c> is the row pitch in uints; padding beyond <c>width</c> is skipped.
    /// </summary>
    public static uint HashXrgb8888(ReadOnlySpan<uint> pixels, int width, int height, int stride)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfLessThan(stride, width);
        // The last row only needs width entries, not a full stride.
        if (pixels.Length < (height - 1) * stride + width)
            throw new ArgumentException("The pixel span is shorter than the frame.", nameof(pixels));

        uint hash = FnvOffsetBasis;
        for (int y = 0; y < height; y++)
        {
            var row = pixels.Slice(y * stride, width);
            foreach (uint pixel in row)
            {
                // Bytes are fed low to high, blue, green, red, to match the byte order hashed from
                // a BGRA buffer.
                hash = (hash ^ (byte)(pixel & 0xff)) * FnvPrime;
                hash = (hash ^ (byte)((pixel >> 8) & 0xff)) * FnvPrime;
                hash = (hash ^ (byte)((pixel >> 16) & 0xff)) * FnvPrime;
                // Alpha is hashed as fully opaque.
                hash = (hash ^ 0xffu) * FnvPrime;
            }
        }
        return hash;
    }
}
