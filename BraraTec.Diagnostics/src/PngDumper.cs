using System.Buffers.Binary;
using System.IO.Compression;
using BraraTec.Core;

namespace BraraTec.Diagnostics;

/// <summary>
/// Writes host frames as 8-bit RGBA PNG images (BMP goes through <see cref="FrameDumper"/>).
/// </summary>
public static class PngDumper
{
    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// Writes tightly packed BGRA rows, as the renderers' ReadPixels and captures give them, as a
    /// PNG file.
    /// </summary>
    public static void Write(byte[] bgra, int width, int height, string path)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        var frame = new FrameBuffer(width, height);
        bgra.AsSpan(0, frame.PixelSpan.Length).CopyTo(frame.PixelSpan);
        Write(frame, path);
    }

    /// <summary>
    /// Writes a <see cref="FrameBuffer"/> as a PNG file.
    /// </summary>
    public static void Write(FrameBuffer frame, string path)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        bool rgba = frame.Format == PixelFormat.Rgba8888;
        ReadOnlySpan<byte> pixels = frame.PixelSpan;

        // Each scanline starts with filter byte 0 (none), then R, G, B, A per pixel.
        int rowSize = checked(frame.Width * 4 + 1);
        var raw = new byte[checked(rowSize * frame.Height)];
        for (int y = 0; y < frame.Height; y++)
        {
            int source = y * frame.Stride;
            int target = y * rowSize + 1;
            for (int x = 0; x < frame.Width; x++, source += 4, target += 4)
            {
                raw[target] = pixels[source + (rgba ? 0 : 2)];
                raw[target + 1] = pixels[source + 1];
                raw[target + 2] = pixels[source + (rgba ? 2 : 0)];
                raw[target + 3] = pixels[source + 3];
            }
        }

        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(raw);
        }

        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var file = File.Create(path);
        file.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, frame.Width);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], frame.Height);
        header[8] = 8;  // bit depth
        header[9] = 6;  // colour type: truecolour with alpha
        WriteChunk(file, "IHDR"u8, header);
        WriteChunk(file, "IDAT"u8, compressed.GetBuffer().AsSpan(0, (int)compressed.Length));
        WriteChunk(file, "IEND"u8, []);
    }

    private static void WriteChunk(Stream stream, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        Span<byte> field = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(field, data.Length);
        stream.Write(field);
        stream.Write(type);
        stream.Write(data);
        // The CRC covers the chunk type and data, not the length.
        uint crc = Crc(Crc(0xFFFFFFFFu, type), data) ^ 0xFFFFFFFFu;
        BinaryPrimitives.WriteUInt32BigEndian(field, crc);
        stream.Write(field);
    }

    private static uint Crc(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (byte value in data)
        {
            crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
        }
        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            table[n] = c;
        }
        return table;
    }
}
