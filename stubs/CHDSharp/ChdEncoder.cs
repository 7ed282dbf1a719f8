// A small replacement for the unserved CHDSharp package. EncodeRaw writes a CHD v4 image of
// zlib-compressed (or stored) hunks, with the unit size recorded as hard-disk metadata. Any other
// codec is refused with NotSupportedException.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace CHDSharp.Encoder;

public static class ChdEncoder
{
    private const uint CodecZlib = 0x7A6C6962; // 'zlib'

    /// <summary>Encodes a flat file of <paramref name="unitBytes"/>-byte units into a CHD.</summary>
    public static void EncodeRaw(string inputPath, string outputPath, uint hunkBytes, uint unitBytes,
        uint[] compressors, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfZero(hunkBytes);
        ArgumentOutOfRangeException.ThrowIfZero(unitBytes);
        if (hunkBytes % unitBytes != 0)
            throw new ArgumentException("The hunk size must be a whole number of units.", nameof(hunkBytes));
        var codecs = (compressors ?? []).Where(codec => codec != 0).ToArray();
        if (codecs.Any(codec => codec != CodecZlib))
            throw new NotSupportedException(
                "This CHD writer supports only the zlib codec (or none); requested: " +
                string.Join(", ", codecs.Select(CodecName)) + ".");
        bool zlib = codecs.Length > 0;

        using var input = File.OpenRead(inputPath);
        long logical = input.Length;
        uint hunks = (uint)((logical + hunkBytes - 1) / hunkBytes);
        // The geometry is written as one cylinder and one head, with every whole unit counted as a
        // sector, rather than as a cylinder/head/sector split. A trailing partial unit is not
        // counted in SECS.
        var metadata = Encoding.ASCII.GetBytes($"CYLS:1,HEADS:1,SECS:{logical / unitBytes},BPS:{unitBytes}\0");
        var map = new byte[hunks * 16];
        using var output = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        long metaOffset = 108 + map.Length + 16;
        output.Position = metaOffset;
        Span<byte> metaHead = stackalloc byte[16];
        BinaryPrimitives.WriteUInt32BigEndian(metaHead, 0x47444444); // GDDD
        BinaryPrimitives.WriteUInt32BigEndian(metaHead[4..], 0x01000000u | (uint)metadata.Length);
        output.Write(metaHead);
        output.Write(metadata);

        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        var hunk = new byte[hunkBytes];
        for (uint index = 0; index < hunks; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Array.Clear(hunk);
            int read = input.ReadAtLeast(hunk, hunk.Length, throwOnEndOfStream: false);
            sha1.AppendData(hunk, 0, read);
            byte[] stored = hunk;
            byte type = 2; // uncompressed
            if (zlib)
            {
                using var packed = new MemoryStream();
                using (var deflate = new DeflateStream(packed, CompressionLevel.Optimal, leaveOpen: true))
                    deflate.Write(hunk);
                // A hunk that does not shrink is stored as is.
                if (packed.Length < hunk.Length)
                {
                    stored = packed.ToArray();
                    type = 1;
                }
            }

            var entry = map.AsSpan((int)index * 16, 16);
            BinaryPrimitives.WriteUInt64BigEndian(entry, (ulong)output.Position);
            BinaryPrimitives.WriteUInt16BigEndian(entry[12..], (ushort)stored.Length);
            entry[14] = (byte)(stored.Length >> 16);
            // No per-hunk CRC is written, which the 0x10 flag records.
            entry[15] = (byte)(type | 0x10);
            output.Write(stored);
            progress?.Report((index + 1) / (double)hunks);
        }

        var header = new byte[108];
        "MComprHD"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), 108);
        // Every image is written as CHD version 4, while current chdman writes version 5. The
        // output therefore uses the older 108-byte header and 16-byte map entries that ChdFile's
        // v4 path reads back.
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(12), 4);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(20), zlib ? 1u : 0u);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(24), hunks);
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(28), (ulong)logical);
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(36), (ulong)metaOffset);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(44), hunkBytes);
        // The data hash stands for both the overall and the raw SHA-1; metadata is not hashed.
        var digest = sha1.GetHashAndReset();
        digest.CopyTo(header, 48);
        digest.CopyTo(header, 88);
        output.Position = 0;
        output.Write(header);
        output.Write(map);
        output.Write("EndOfListCookie\0"u8);
    }

    private static string CodecName(uint codec) =>
        Encoding.ASCII.GetString([(byte)(codec >> 24), (byte)(codec >> 16), (byte)(codec >> 8), (byte)codec]);
}
