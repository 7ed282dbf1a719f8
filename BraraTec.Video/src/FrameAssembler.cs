/*
 * Converts the 16-bit indexed pixels of each VdlFrame line to 8-bit RGB through ExpandPixel. The
 * result goes into a 32-bit FrameBuffer, or into 16-bit 1555 or 565 spans, or into 32-bit XRGB
 * spans. ExpandPixel chooses by pixel value. Zero takes the line background. A set bit 15 on a
 * line whose OutControl has FixedClutEnable is read as direct 5:5:5 colour through fixed tables.
 * Anything else indexes the line's own CLUT. Each Assemble method clips the copy to the
 * destination and to VdlLine.MaxPixels and VdlFrame.MaxLines. PackDirectColor goes the other way
 * and quantises 8-bit colour back to a direct pixel.
 */
using System;
using System.Runtime.CompilerServices;
using BraraTec.Core;

namespace BraraTec.Video;

/// <summary>Converts the emulator's indexed pixel representation to 32-bit BGRA.</summary>
public sealed class FrameAssembler
{
    /// <summary>The OutControl bit that selects the fixed palette.</summary>
    public const uint FixedClutEnable = 0x0200_0000u;

    /// <summary>
    /// One entry per possible 5-bit component value.
    /// </summary>
    private const int FixedClutSize = 32;

    /// <summary>
    /// The three channel tables are built the same way but are indexed separately.
    /// </summary>
    private static readonly byte[] FixedClutR = CreateFixedClut();
    private static readonly byte[] FixedClutG = CreateFixedClut();
    private static readonly byte[] FixedClutB = CreateFixedClut();

    public static void Assemble(VdlFrame source, FrameBuffer destination, int copyWidth, int copyHeight)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);

        // Clipping keeps reads inside the line's pixel buffer and writes inside the destination.
        int width = Math.Min(Math.Min(copyWidth, destination.Width), VdlLine.MaxPixels);
        int height = Math.Min(Math.Min(copyHeight, destination.Height), VdlFrame.MaxLines);
        var output = destination.PixelSpan;

        for (int y = 0; y < height; y++)
        {
            VdlLine line = source.Lines[y];
            var indices = line.PixelBuffer;
            // Stride counts bytes here, because each pixel adds x * 4.
            int row = y * destination.Stride;
            for (int x = 0; x < width; x++)
            {
                ExpandPixel(line, indices[x],
                    out byte red, out byte green, out byte blue);
                int offset = row + x * 4;
                // Bgra8888 puts blue first; every other format gets red first.
                if (destination.Format == PixelFormat.Bgra8888)
                {
                    output[offset] = blue;
                    output[offset + 1] = green;
                    output[offset + 2] = red;
                }
                else
                {
                    output[offset] = red;
                    output[offset + 1] = green;
                    output[offset + 2] = blue;
                }
                output[offset + 3] = 255;
            }
        }
    }

    /// <summary>Expands one indexed pixel exactly as CPU and GPU rendering must agree.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void ExpandPixel(VdlLine line, ushort pixel,
        out byte red, out byte green, out byte blue)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Index 0 always means the background, which is packed as 0xRRGGBB.
        if (pixel == 0)
        {
            uint background = line.Background;
            red = (byte)((background >> 16) & 0xff);
            green = (byte)((background >> 8) & 0xff);
            blue = (byte)(background & 0xff);
        }
        else if ((line.OutControl & FixedClutEnable) != 0 && (pixel & 0x8000) != 0)
        {
            // Bits 0-4 hold blue, bits 5-9 green and bits 10-14 red. For example, 0xFC00 gives red
            // 31, which maps to 255, with green and blue at 0.
            blue = FixedClutB[pixel & 0x1f];
            green = FixedClutG[(pixel >> 5) & 0x1f];
            red = FixedClutR[(pixel >> 10) & 0x1f];
        }
        else
        {
            // This branch also handles pixels with bit 15 set when the fixed palette is off,
            // because the masks ignore bit 15.
            blue = line.ClutB[pixel & 0x1f];
            green = line.ClutG[(pixel >> 5) & 0x1f];
            red = line.ClutR[(pixel >> 10) & 0x1f];
        }
    }

    private static byte[] CreateFixedClut()
    {
        var table = new byte[FixedClutSize];
        for (int value = 0; value < table.Length; value++)
            table[value] = (byte)(((value & 0x1f) << 3) | ((value >> 2) & 0x07));
        return table;
    }

    /// <summary>
    /// Uses the same bit replication as the fixed tables for inputs 0-31; for example, 16 becomes
    /// 132.
    /// </summary>
    public static byte Expand5(byte value) => (byte)((value << 3) | (value >> 2));

    /// <summary>Packs a colour as a direct 5:5:5 pixel using nearest 8-to-5 bit quantisation.</summary>
    public static ushort PackDirectColor(byte red, byte green, byte blue)
        => (ushort)(0x8000 | (Quantize5(red) << 10) | (Quantize5(green) << 5) | Quantize5(blue));

    /// <summary>
    /// Rounds to the nearest of 32 levels. 255 gives (7905 + 127) / 255 = 31, and 128 gives 4095 /
    /// 255 = 16.
    /// </summary>
    private static int Quantize5(byte value) => Math.Min(31, (value * 31 + 127) / 255);

    /// <summary>Packs the frame into 16-bit X1R5G5B5 rows for callers that copy CPU pixels to a native surface.</summary>
    public static void Assemble1555(VdlFrame source, Span<ushort> destination, int stride,
        int copyWidth, int copyHeight)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Stride counts elements here. Capping the width at the stride keeps a row from spilling
        // into the next one. The inner loop also stops at the end of the span, so a short
        // destination receives a partial last row.
        int width = Math.Min(Math.Min(copyWidth, stride), VdlLine.MaxPixels);
        int height = Math.Min(copyHeight, VdlFrame.MaxLines);

        for (int y = 0; y < height; y++)
        {
            var line = source.Lines[y];
            var indices = line.PixelBuffer;
            int row = y * stride;
            for (int x = 0; x < width && row + x < destination.Length; x++)
            {
                ExpandPixel(line, indices[x],
                    out byte red, out byte green, out byte blue);
                // Keeps the top five bits of each channel, which truncates instead of rounding as
                // Quantize5 does; bit 15 stays clear.
                destination[row + x] = (ushort)(((red >> 3) << 10) | ((green >> 3) << 5) | (blue >> 3));
            }
        }
    }

    public static void Assemble565(VdlFrame source, Span<ushort> destination, int stride,
        int copyWidth, int copyHeight)
    {
        ArgumentNullException.ThrowIfNull(source);
        int width = Math.Min(Math.Min(copyWidth, stride), VdlLine.MaxPixels);
        int height = Math.Min(copyHeight, VdlFrame.MaxLines);

        for (int y = 0; y < height; y++)
        {
            var line = source.Lines[y];
            var indices = line.PixelBuffer;
            int row = y * stride;
            for (int x = 0; x < width && row + x < destination.Length; x++)
            {
                ExpandPixel(line, indices[x],
                    out byte red, out byte green, out byte blue);
                // Green keeps six bits, while red and blue keep five.
                destination[row + x] = (ushort)(((red >> 3) << 11) | ((green >> 2) << 5) | (blue >> 3));
            }
        }
    }

    public static void AssembleXrgb8888(VdlFrame source, Span<uint> destination, int stride,
        int copyWidth, int copyHeight)
    {
        ArgumentNullException.ThrowIfNull(source);
        int width = Math.Min(Math.Min(copyWidth, stride), VdlLine.MaxPixels);
        int height = Math.Min(copyHeight, VdlFrame.MaxLines);

        for (int y = 0; y < height; y++)
        {
            var line = source.Lines[y];
            var indices = line.PixelBuffer;
            int row = y * stride;
            for (int x = 0; x < width && row + x < destination.Length; x++)
            {
                ExpandPixel(line, indices[x],
                    out byte red, out byte green, out byte blue);
                // The top byte is always 0xff.
                destination[row + x] = 0xff00_0000u | ((uint)red << 16) | ((uint)green << 8) | blue;
            }
        }
    }
}
