/*
 * Parses state data written by StateWriter, moving a forward-only cursor over a read-only buffer
 * to read little-endian primitives, strict booleans, length-prefixed UTF-8 strings and framed
 * sections. TryReadSection reads a header, validates flags and length, decompresses flagged
 * payloads, verifies the CRC unless the section is unchecked, and returns a StateSectionReader
 * with its own cursor over the payload. Short or malformed data is reported with
 * InvalidStateException.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace BraraTec.Core;

public class StateReader : IStateReader
{
    /// <summary>
    /// Throws on invalid byte sequences instead of substituting replacement characters; ReadString
    /// turns that into InvalidStateException.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private readonly ReadOnlyMemory<byte> _data;
    private int _position;

    public StateReader(ReadOnlyMemory<byte> data)
    {
        _data = data;
    }

    public int Remaining => _data.Length - _position;

    public bool TryReadSection([NotNullWhen(true)] out StateSectionReader? section)
    {
        // Only a clean end with zero bytes left returns false; one to eleven leftover bytes throw
        // as a truncated header.
        if (Remaining == 0)
        {
            section = null;
            return false;
        }

        EnsureAvailable(StateFormat.SectionHeaderSize, "section header");
        uint id = ReadUInt32();
        ushort version = ReadUInt16();
        ushort flags = ReadUInt16();
        uint length = ReadUInt32();
        // Checked before the int cast so a length of 0x80000000 or more cannot turn negative.
        if (length > int.MaxValue)
            throw new InvalidStateException($"Section 0x{id:X8} has an invalid payload length.");
        if ((flags & (StateFormat.SectionFlagCompressed | StateFormat.SectionFlagUnchecked)) != flags)
            throw new InvalidStateException($"Section 0x{id:X8} has unsupported flags 0x{flags:X4}.");

        int storedLength = (int)length;
        // Leaves four bytes for the trailing CRC: with 20 bytes remaining, length 16 passes and 17
        // throws.
        if (storedLength > Remaining - StateFormat.SectionCrcSize)
            throw new InvalidStateException($"Section 0x{id:X8} is truncated.");

        // Slicing ReadOnlyMemory does not copy, so an uncompressed section reads straight from
        // this buffer.
        ReadOnlyMemory<byte> storedPayload = _data.Slice(_position, storedLength);
        _position += storedLength;
        uint storedCrc = ReadUInt32();

        bool compressed = (flags & StateFormat.SectionFlagCompressed) != 0;
        bool unchecked_ = (flags & StateFormat.SectionFlagUnchecked) != 0;
        // The CRC covers the decompressed bytes, matching StateWriter, which checksums the raw
        // payload.
        ReadOnlyMemory<byte> payload = compressed
            ? StateCompression.DecompressSection(storedPayload.Span, id)
            : storedPayload;

        if (unchecked_)
        {
            // An unchecked section must hold exactly 0 in its CRC field, the value StateWriter
            // writes when checksums are off.
            if (storedCrc != 0)
                throw new InvalidStateException($"Section 0x{id:X8} is marked unchecked but carries a nonzero CRC.");
        }
        else if (storedCrc != StateCrc32.Compute(payload.Span))
        {
            throw new InvalidStateException($"Section 0x{id:X8} failed its CRC check.");
        }

        // This reader's cursor is already past the CRC, so the next call starts at the following
        // header; the section reader starts at 0.
        section = new StateSectionReader(id, version, payload, storedLength, compressed);
        return true;
    }

    public StateSectionReader ReadSection()
    {
        // Turns the clean-end false into an exception for callers that require another section.
        if (!TryReadSection(out StateSectionReader? section))
            throw new InvalidStateException("The state ended before the expected section.");

        return section;
    }

    public byte ReadByte()
    {
        EnsureAvailable(1, "byte");
        ReadOnlySpan<byte> span = _data.Span;
        return span[_position++];
    }

    public ushort ReadUInt16()
    {
        EnsureAvailable(2, "UInt16");
        ushort value = BinaryPrimitives.ReadUInt16LittleEndian(_data.Span.Slice(_position, 2));
        _position += 2;
        return value;
    }

    public uint ReadUInt32()
    {
        EnsureAvailable(4, "UInt32");
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(_data.Span.Slice(_position, 4));
        _position += 4;
        return value;
    }

    public ulong ReadUInt64()
    {
        EnsureAvailable(8, "UInt64");
        ulong value = BinaryPrimitives.ReadUInt64LittleEndian(_data.Span.Slice(_position, 8));
        _position += 8;
        return value;
    }

    public int ReadInt32() => unchecked((int)ReadUInt32());

    public long ReadInt64() => unchecked((long)ReadUInt64());

    public float ReadSingle() => BitConverter.UInt32BitsToSingle(ReadUInt32());

    public double ReadDouble() => BitConverter.UInt64BitsToDouble(ReadUInt64());

    public bool ReadBoolean()
    {
        byte value = ReadByte();
        // Only 0 and 1 are accepted, matching WriteBoolean.
        return value switch
        {
            0 => false,
            1 => true,
            _ => throw new InvalidStateException($"Invalid boolean value 0x{value:X2} in state data."),
        };
    }

    public void ReadBytes(Span<byte> destination)
    {
        EnsureAvailable(destination.Length, "byte block");
        ReadOnlySpan<byte> span = _data.Span;
        span.Slice(_position, destination.Length).CopyTo(destination);
        _position += destination.Length;
    }

    public string ReadString()
    {
        // The prefix is a byte count, not a character count; 0 yields an empty string.
        int length = ReadInt32();
        if (length < 0)
            throw new InvalidStateException("A state string has a negative length.");

        EnsureAvailable(length, "string");
        ReadOnlySpan<byte> bytes = _data.Span.Slice(_position, length);
        // The cursor moves before decoding, so after a UTF-8 failure it already points past the
        // string.
        _position += length;
        try
        {
            return StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException ex)
        {
            throw new InvalidStateException("A state string is not valid UTF-8.", ex);
        }
    }

    private void EnsureAvailable(int count, string description)
    {
        // Comparing with Remaining instead of adding to _position avoids int overflow; a negative
        // count is rejected outright.
        if (count < 0 || Remaining < count)
            throw new InvalidStateException($"The state is truncated while reading {description}.");
    }
}
