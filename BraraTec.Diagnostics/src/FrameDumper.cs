/*
 * Encodes 32-bit pixels as an uncompressed bottom-up BMP. The FrameBuffer overload and the
 * packed-BGRA overload both call one private writer. That writer checks the span size, writes a
 * 54-byte header, then writes each row with channels put in BGR order and alpha forced to opaque.
 */
using System.Buffers.Binary;
using BraraTec.Core;

namespace BraraTec.Diagnostics;

/// <summary>
/// Writes host frames as uncompressed 32-bit BMP images.
/// </summary>
public static class FrameDumper
{
    /// <summary>
    /// The 14-byte file header plus the 40-byte info header put the pixel data at offset 54.
    /// </summary>
    private const int FileHeaderSize = 14;
    private const int InfoHeaderSize = 40;

    /// <summary>
    /// Writes a <see cref="FrameBuffer"/> as a BMP file.
    /// </summary>
    public static void WriteBmp(FrameBuffer frame, string path)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Only Rgba8888 gets its channels swapped. Any other format is written as if it were
        // already BGRA.
        WriteBmp(frame.PixelSpan, frame.Width, frame.Height, frame.Stride, frame.Format == PixelFormat.Rgba8888, path);
    }

    /// <summary>
    /// Writes tightly packed BGRA8888 pixels as a BMP file.
    /// </summary>
    public static void WriteBmp(ReadOnlySpan<byte> bgra, int width, int height, string path)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        // Packed input has no row padding, so the stride equals width times four.
        WriteBmp(bgra, width, height, checked(width * 4), rgba: false, path);
    }

    private static void WriteBmp(ReadOnlySpan<byte> pixels, int width, int height, int stride, bool rgba, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        int rowSize = checked(width * 4);
        // For example, width 2 and height 3 give rowSize 8, pixelBytes 24 and fileSize 78. checked
        // makes oversized frames throw instead of wrapping.
        int pixelBytes = checked(rowSize * height);
        if (pixels.Length < pixelBytes)
        {
            throw new ArgumentException($"The pixel span needs {pixelBytes} bytes.", nameof(pixels));
        }

        int fileSize = FileHeaderSize + InfoHeaderSize + pixelBytes;
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var file = File.Create(path);
        Span<byte> header = stackalloc byte[FileHeaderSize + InfoHeaderSize];
        header[0] = (byte)'B';
        header[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(header[2..], fileSize);
        BinaryPrimitives.WriteInt32LittleEndian(header[10..], FileHeaderSize + InfoHeaderSize);
        BinaryPrimitives.WriteInt32LittleEndian(header[14..], InfoHeaderSize);
        BinaryPrimitives.WriteInt32LittleEndian(header[18..], width);
        // A positive height marks bottom-up row order, which the reverse row loop below follows.
        BinaryPrimitives.WriteInt32LittleEndian(header[22..], height);
        BinaryPrimitives.WriteUInt16LittleEndian(header[26..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(header[28..], 32);
        BinaryPrimitives.WriteInt32LittleEndian(header[34..], pixelBytes);
        // Horizontal and vertical resolution in pixels per metre; 2835 is about 72 DPI.
        BinaryPrimitives.WriteInt32LittleEndian(header[38..], 2835);
        BinaryPrimitives.WriteInt32LittleEndian(header[42..], 2835);
        file.Write(header);

        var row = new byte[rowSize];
        // BMP stores the bottom row first, so source rows are read from last to first.
        for (int y = height - 1; y >= 0; y--)
        {
            int source = y * stride;
            for (int x = 0; x < width; x++)
            {
                int input = source + (x * 4);
                int output = x * 4;
                // For RGBA input, bytes 0 and 2 are swapped to produce the blue-green-red order
                // that BMP expects.
                row[output] = rgba ? pixels[input + 2] : pixels[input];
                row[output + 1] = pixels[input + 1];
                row[output + 2] = rgba ? pixels[input] : pixels[input + 2];
                // Alpha is always written as 0xff, whatever the source alpha was.
                row[output + 3] = 0xff;
            }

            file.Write(row);
        }
    }
}
