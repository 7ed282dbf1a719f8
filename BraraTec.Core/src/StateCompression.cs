/*
 * Compresses state sections with Brotli into a caller-supplied scratch stream and reverses the
 * process, storing the uncompressed length as a little-endian 32-bit integer at the start of the
 * prefix. TryCompress returns false whenever compression is skipped or does not shrink the data,
 * so the caller stores the payload as it is. DecompressSection turns every malformed input into
 * InvalidStateException.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace BraraTec.Core;

// State section compression, shared by producing and reading sides.
// A compressed section starts with its uncompressed length.
internal static class StateCompression
{
    internal static bool TryCompress(
        ReadOnlySpan<byte> payload,
        CompressionLevel compressionLevel,
        MemoryStream scratch,
        out int storedLength)
    {
        storedLength = 0;
        if (payload.Length < StateFormat.CompressionThreshold)
        {
            return false;
        }

        // The scratch stream is reused between calls, so it is emptied first; on success
        // storedLength is the number of bytes at the start of its buffer to store.
        scratch.SetLength(0);
        scratch.Position = 0;
        // A zeroed placeholder reserves the prefix, and the length is written over it only once
        // the compressed size is known.
        Span<byte> header = stackalloc byte[StateFormat.CompressedSectionPrefixSize];
        scratch.Write(header);
        using (var brotli = new BrotliStream(
            scratch,
            compressionLevel,
            leaveOpen: true))
        {
            brotli.Write(payload);
        }
        // Compares the prefixed total against the raw size, so compression must save more than the
        // prefix to be used.
        if (scratch.Length >= payload.Length)
        {
            return false;
        }

        // GetBuffer exposes the stream's own array, so this overwrites the placeholder at offset
        // zero in place.
        BinaryPrimitives.WriteInt32LittleEndian(
            scratch.GetBuffer(),
            payload.Length);
        storedLength = checked((int)scratch.Length);
        return true;
    }

    internal static byte[] DecompressSection(
        ReadOnlySpan<byte> stored,
        uint sectionId)
    {
        if (stored.Length < StateFormat.CompressedSectionPrefixSize)
        {
            throw new InvalidStateException(
                $"Section 0x{sectionId:X8} has a truncated compressed "
                + "payload.");
        }
        var uncompressedLength = BinaryPrimitives.ReadInt32LittleEndian(
            stored);
        // Bounds the declared length before it sizes an allocation.
        if (uncompressedLength < 0
            || uncompressedLength > StateFormat.MaxUncompressedSectionLength)
        {
            throw new InvalidStateException(
                $"Section 0x{sectionId:X8} has an invalid uncompressed "
                + $"length {uncompressedLength}.");
        }
        // An empty section must consist of the prefix alone.
        if (uncompressedLength == 0)
        {
            if (stored.Length != StateFormat.CompressedSectionPrefixSize)
            {
                throw new InvalidStateException(
                    $"Section 0x{sectionId:X8} has trailing compressed data.");
            }
            return [];
        }

        try
        {
            using var input = new MemoryStream(
                stored.ToArray(),
                StateFormat.CompressedSectionPrefixSize,
                stored.Length - StateFormat.CompressedSectionPrefixSize,
                writable: false);
            using var brotli = new BrotliStream(
                input,
                CompressionMode.Decompress);
            var payload = new byte[uncompressedLength];
            // ReadExactly throws EndOfStreamException if the stream ends before the declared
            // length; the extra read then rejects output longer than declared.
            brotli.ReadExactly(payload);
            if (brotli.ReadByte() != -1)
            {
                throw new InvalidStateException(
                    $"Section 0x{sectionId:X8} has trailing compressed data.");
            }
            return payload;
        }
        catch (InvalidDataException ex)
        {
            throw new InvalidStateException(
                $"Section 0x{sectionId:X8} could not be decompressed.",
                ex);
        }
        catch (InvalidOperationException ex)
        {
            throw new InvalidStateException(
                $"Section 0x{sectionId:X8} could not be decompressed.",
                ex);
        }
        catch (EndOfStreamException ex)
        {
            throw new InvalidStateException(
                $"Section 0x{sectionId:X8} is truncated after "
                + "decompression.",
                ex);
        }
    }
}
