/*
 * Allocates a fixed-size pixel array and exposes it as Memory and Span views, next to a small
 * record of per-game quirk flags. The two types don't depend on each other.
 */
using System;

namespace BraraTec.Core;

/// <summary>Reusable caller-owned view onto emulator-owned pixel memory.</summary>
public sealed class FrameBuffer
{
    private readonly byte[] _pixels;

    public FrameBuffer(int width, int height, PixelFormat format = PixelFormat.Bgra8888)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width), width, "The frame width must be positive.");
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height), height, "The frame height must be positive.");
        Width = width;
        Height = height;
        Format = format;
        // Stride is four bytes per pixel whatever Format is. The checked multiplications throw
        // OverflowException instead of wrapping: a 640x480 frame gives a stride of 2560 and
        // 1,228,800 bytes.
        Stride = checked(width * 4);
        _pixels = new byte[checked(Stride * height)];
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public PixelFormat Format { get; }
    /// <summary>
    /// Both views wrap the same array, so writes through either are seen by the other, and Clear
    /// zeroes what both expose.
    /// </summary>
    public Memory<byte> Pixels => _pixels;
    public Span<byte> PixelSpan => _pixels;

    public void Clear() => _pixels.AsSpan().Clear();
}

public readonly record struct GameQuirks(
    FixMode FixMode,
    bool SpeedFixes = false,
    bool UnknownFlag11 = false,
    bool Jw = false)
{
    /// <summary>
    /// None is the default struct value, so FixMode holds its enum's default value and every flag
    /// is false.
    /// </summary>
    public static GameQuirks None => default;
}
