/*
 * Extracts a save state's header fields and a per-section summary (id, version, lengths,
 * compression) into a StateInfo without building any emulator component. Read copies the whole
 * input into memory and walks it with StateReader, whose TryReadSection yields one section at a
 * time. ReadHeader instead walks a seekable stream in place with a BinaryReader, reads only each
 * section's 12-byte header and seeks past the payload. Both paths parse the same header: a 32-bit
 * magic, 16-bit version and flags, three length-prefixed strings, disc number, sequence, creation
 * ticks, and for version 3 onward some optional flag-selected blocks that are skipped. ReadHeader
 * hands non-seekable streams to Read.
 */
using System.Text;

using BraraTec.Core;

namespace BraraTec.Host;

/// <summary>Reads save-state metadata without deserializing any emulator component.</summary>
public static class StateInspector
{
    /// <summary>
    /// Reads and verifies every section, including compressed payloads.
    /// </summary>
    public static StateInfo Read(string path)
    {
        // Blank paths are rejected before any file is opened, and the file stream is disposed even
        // when parsing throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using FileStream stream = File.OpenRead(path);
        return Read(stream);
    }

    /// <summary>Reads and verifies every section of a seekable or non-seekable state stream.</summary>
    public static StateInfo Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using MemoryStream buffer = new();
        // Copying into memory lets non-seekable streams be parsed, at the cost of holding the
        // whole state in memory; the copy starts at the stream's current position.
        stream.CopyTo(buffer);
        byte[] data = buffer.ToArray();

        StateReader reader = new(data);
        // Eight bytes cover only the magic, version and flags; this check says nothing about the
        // strings and fields after them.
        if (reader.Remaining < 8)
        {
            throw new InvalidStateException("The save state is truncated.");
        }
        if (reader.ReadUInt32() != 0x314F4454u)
        {
            throw new InvalidStateException("The save state has an invalid magic value.");
        }

        ushort version = reader.ReadUInt16();
        if (!StateFormat.IsSupportedVersion(version))
        {
            throw new InvalidStateException($"Unsupported save-state version {version}.");
        }

        ushort flags = reader.ReadUInt16();
        string gameId = reader.ReadString();
        int diskNumber = reader.ReadInt32();
        uint sequence = reader.ReadUInt32();
        string label = reader.ReadString();
        string notes = reader.ReadString();
        long createdUtcTicks = reader.ReadInt64();

        // Only version 3 and later carry these blocks, so older versions read the flags but skip
        // nothing. Bit 0 adds one 32-bit value, and bit 1 adds a count followed by that many
        // 8-byte records; StateInfo keeps none of them.
        if (version >= 3)
        {
            if ((flags & 1) != 0)
            {
                reader.ReadUInt32();
            }
            if ((flags & 2) != 0)
            {
                uint barcodeSequenceCount = reader.ReadUInt32();
                // The count is capped at 4,096 before the loop, so a corrupt count cannot drive
                // billions of reads; a count of 2 skips 4 + 2 × 8 = 20 bytes.
                if (barcodeSequenceCount > 4_096)
                {
                    throw new InvalidStateException(
                        $"The state declares {barcodeSequenceCount} sections, which is too many.");
                }
                for (int sequenceIndex = 0; sequenceIndex < barcodeSequenceCount; sequenceIndex++)
                {
                    reader.ReadUInt32();
                    reader.ReadUInt16();
                    reader.ReadUInt16();
                }
            }
        }

        List<StateSectionInfo> sections = [];
        bool hasCompressedSection = false;
        StateSectionReader section = default;
        // Sections are read until TryReadSection reports false, and each one is kept only as its
        // summary.
        while (reader.TryReadSection(out section))
        {
            sections.Add(new StateSectionInfo(
                section.Id,
                section.Version,
                section.PayloadLength,
                section.Compressed,
                section.StoredLength));
            hasCompressedSection |= section.Compressed;
        }

        // The reported size is the number of bytes copied, counted from the stream's position at
        // the call to its end.
        return new StateInfo(
            version,
            gameId,
            diskNumber,
            sequence,
            label,
            notes,
            createdUtcTicks,
            sections,
            hasCompressedSection,
            data.LongLength);
    }

    /// <summary>
    /// Reads metadata and uses each section's stored length to find the next section. Unlike
    /// <see cref="Read(Stream)"/>, compressed payloads are not decompressed.
    /// </summary>
    public static StateInfo ReadHeader(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using FileStream stream = File.OpenRead(path);
        return ReadHeader(stream);
    }

    /// <summary>
    /// Seekable streams are scanned by section length without reading compressed payloads. Non-seekable
    /// streams use the complete verifying parser.
    /// </summary>
    public static StateInfo ReadHeader(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Without seeking, payloads cannot be skipped, so the whole stream goes through Read
        // instead.
        if (!stream.CanSeek)
        {
            return Read(stream);
        }

        // Parsing starts at the current position, not at zero; the size is measured from here, and
        // the stream is left at its end.
        long start = stream.Position;
        using BinaryReader reader = new(stream, Encoding.UTF8, leaveOpen: true);
        // The reader is created with leaveOpen so disposing it does not close the caller's stream.
        if (stream.Length - stream.Position < 8)
        {
            throw new InvalidStateException("The save state is truncated.");
        }

        if (reader.ReadUInt32() != 0x314F4454u)
        {
            throw new InvalidStateException("The save state has an invalid magic value.");
        }
        ushort version = reader.ReadUInt16();
        if (!StateFormat.IsSupportedVersion(version))
        {
            throw new InvalidStateException($"Unsupported save-state version {version}.");
        }
        ushort flags = reader.ReadUInt16();
        // Strings go through ReadString, which reports truncation and bad UTF-8 as
        // InvalidStateException; fixed-size fields read past the end throw EndOfStreamException
        // from BinaryReader instead.
        string gameId = ReadString(reader);
        int disc = reader.ReadInt32();
        uint sequence = reader.ReadUInt32();
        string label = ReadString(reader);
        string notes = ReadString(reader);
        long created = reader.ReadInt64();
        // Skips the same version 3 blocks as Read, so both paths reach the first section header at
        // the same offset.
        if (version >= 3)
        {
            if ((flags & 1) != 0)
            {
                reader.ReadUInt32();
            }
            if ((flags & 2) != 0)
            {
                uint identities = reader.ReadUInt32();
                if (identities > 4096)
                {
                    throw new InvalidStateException($"The state declares {identities} sections, which is too many.");
                }
                for (int i = 0; i < identities; i++)
                {
                    _ = reader.ReadUInt32();
                    _ = reader.ReadUInt16();
                    _ = reader.ReadUInt16();
                }
            }
        }

        List<StateSectionInfo> sections = [];
        bool hasCompressedSection = false;
        // Each section is a 12-byte header (id, version, flags, stored length), the stored-length
        // payload and 4 more bytes; the loop ends only when the stream ends exactly on a section
        // boundary.
        while (stream.Position < stream.Length)
        {
            if (stream.Length - stream.Position < 12)
            {
                throw new InvalidStateException("The save state is truncated in the section table.");
            }

            uint id = reader.ReadUInt32();
            ushort sectionVersion = reader.ReadUInt16();
            ushort sectionFlags = reader.ReadUInt16();
            uint storedLength = reader.ReadUInt32();
            // Rejecting lengths above int.MaxValue keeps the cast below from turning negative.
            if (storedLength > int.MaxValue)
            {
                throw new InvalidStateException($"Section 0x{id:X8} has an invalid payload length.");
            }
            // Only flag bits 0 and 1 are accepted; bit 0 marks compression, and bit 1 is allowed
            // but not interpreted here.
            if ((sectionFlags & ~3) != 0)
            {
                throw new InvalidStateException(
                    $"Section 0x{id:X8} has unsupported flags 0x{sectionFlags:X4}.");
            }

            int payloadLength = (int)storedLength;
            // The sum is taken as long so a length near int.MaxValue cannot overflow; a stored
            // length of 100 needs 104 bytes left after the header.
            if (stream.Length - stream.Position < payloadLength + 4L)
            {
                throw new InvalidStateException($"Section 0x{id:X8} is truncated.");
            }

            bool compressed = (sectionFlags & 1) != 0;
            int uncompressedLength = payloadLength;
            if (compressed)
            {
                // A compressed payload begins with its 32-bit uncompressed length, so it needs at
                // least 4 bytes.
                if (payloadLength < 4)
                {
                    throw new InvalidStateException(
                        $"Section 0x{id:X8} has a truncated compressed payload.");
                }
                uncompressedLength = reader.ReadInt32();
                // Sizes outside 0 to 64 MiB (67,108,864 bytes) are rejected without decompressing
                // anything.
                if (uncompressedLength < 0 || uncompressedLength > 64 * 1024 * 1024)
                {
                    throw new InvalidStateException(
                        $"Section 0x{id:X8} has an invalid uncompressed length {uncompressedLength}.");
                }
                // Four payload bytes were already read, so this skips the remaining payloadLength
                // - 4 plus the 4 trailing bytes; for a payload of 100 both branches end 104 bytes
                // after the section header.
                stream.Seek(payloadLength - 4 + 4, SeekOrigin.Current);
            }
            else
            {
                stream.Seek(payloadLength + 4, SeekOrigin.Current);
            }

            // PayloadLength holds the uncompressed size and StoredLength the bytes in the file;
            // they are equal for uncompressed sections.
            sections.Add(new StateSectionInfo(id, sectionVersion, uncompressedLength, compressed, payloadLength));
            hasCompressedSection |= compressed;
        }

        return new StateInfo(
            version,
            gameId,
            disc,
            sequence,
            label,
            notes,
            created,
            sections,
            hasCompressedSection,
            stream.Length - start);
    }

    /// <summary>Reads a length-prefixed UTF-8 string from the explicit header.</summary>
    private static string ReadString(BinaryReader reader)
    {
        // The prefix is a signed 32-bit byte count, not a character count; zero yields an empty
        // string.
        int length = reader.ReadInt32();
        if (length < 0)
        {
            throw new InvalidStateException("A state string has a negative length.");
        }
        // ReadBytes returns fewer bytes at end of stream instead of throwing, hence the explicit
        // length comparison.
        byte[] bytes = reader.ReadBytes(length);
        if (bytes.Length != length)
        {
            throw new InvalidStateException("The save state is truncated in a header string.");
        }
        try
        {
            // The strict decoder throws on malformed bytes instead of substituting replacement
            // characters, so damaged text is rejected rather than silently altered.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(bytes);
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidStateException("A state string is not valid UTF-8.", exception);
        }
    }
}
