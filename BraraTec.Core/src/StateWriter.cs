/*
 * Builds state data in a growable buffer: the Write methods append little-endian values, and
 * WriteSection frames a component's payload with a header, optional compression and a CRC for
 * StateReader to parse. A second writer for payloads and a MemoryStream for compression are kept
 * and reused across sections. Reset clears the written count so the writer can build another
 * state.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace BraraTec.Core;

public sealed class StateWriter : IStateWriter
{
    private readonly ArrayBufferWriter<byte> _buffer;
    /// <summary>
    /// Reused by each WriteSection call; its bytes stay valid only until the next section is
    /// written.
    /// </summary>
    private StateWriter? _payloadWriter;
    private MemoryStream? _compressionScratch;

    public bool CompressionEnabled { get; set; } = true;
    public bool ChecksumsEnabled { get; set; } = true;

    public StateWriter(int initialCapacity = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(initialCapacity);
        _buffer = initialCapacity > 0 ? new ArrayBufferWriter<byte>(initialCapacity) : new ArrayBufferWriter<byte>();
    }

    /// <summary>
    /// Defaults to CompressionLevel.Optimal, the enum's zero value, unless set; StateSaveOptions
    /// defaults to Fastest.
    /// </summary>
    public CompressionLevel CompressionLevel { get; set; }

    public int Length => _buffer.WrittenCount;

    public ReadOnlySpan<byte> WrittenSpan => _buffer.WrittenSpan;

    public ReadOnlyMemory<byte> WrittenMemory => _buffer.WrittenMemory;

    public void WriteByte(byte value)
    {
        _buffer.GetSpan(1)[0] = value;
        _buffer.Advance(1);
    }

    public void WriteUInt16(ushort value)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(_buffer.GetSpan(2), value);
        _buffer.Advance(2);
    }

    public void WriteUInt32(uint value)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(_buffer.GetSpan(4), value);
        _buffer.Advance(4);
    }

    public void WriteUInt64(ulong value)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(_buffer.GetSpan(8), value);
        _buffer.Advance(8);
    }

    public void WriteInt32(int value) => WriteUInt32(unchecked((uint)value));

    public void WriteInt64(long value) => WriteUInt64(unchecked((ulong)value));

    public void WriteSingle(float value) => WriteUInt32(BitConverter.SingleToUInt32Bits(value));

    public void WriteDouble(double value) => WriteUInt64(BitConverter.DoubleToUInt64Bits(value));

    public void WriteBoolean(bool value) => WriteByte(value ? (byte)1 : (byte)0);

    public void WriteBytes(ReadOnlySpan<byte> value)
    {
        value.CopyTo(_buffer.GetSpan(value.Length));
        _buffer.Advance(value.Length);
    }

    public void WriteString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Writes the UTF-8 byte count, then the bytes with no terminator, the layout ReadString
        // expects.
        int length = Encoding.UTF8.GetByteCount(value);
        WriteInt32(length);
        Span<byte> destination = _buffer.GetSpan(length);
        Encoding.UTF8.GetBytes(value.AsSpan(), destination);
        _buffer.Advance(length);
    }

    public void WriteSection(IStateSection section)
    {
        ArgumentNullException.ThrowIfNull(section);
        if (section.Id == 0)
            throw new ArgumentException("A state section identifier must not be zero.", nameof(section));

        // Reset before Save so bytes from the previous section never end up in this payload.
        StateWriter payloadWriter = _payloadWriter ??= new StateWriter();
        payloadWriter.Reset();
        section.Save(payloadWriter);

        ReadOnlySpan<byte> rawPayload = payloadWriter.WrittenSpan;
        MemoryStream? compressed = null;
        int compressedLength = 0;
        bool wasCompressed = false;
        // Payloads under 4,096 bytes skip compression; a 2,000-byte payload is stored raw without
        // the compressed flag.
        if (CompressionEnabled && rawPayload.Length >= StateFormat.CompressionThreshold)
        {
            compressed = _compressionScratch ??= new MemoryStream();
            // TryCompress can decline, leaving wasCompressed false so the raw payload is stored.
            wasCompressed = StateCompression.TryCompress(
                rawPayload,
                CompressionLevel,
                compressed,
                out compressedLength);
        }

        int storedLength = wasCompressed ? compressedLength : rawPayload.Length;
        // Example: 10,000 raw bytes compressed to 3,000 with checksums on give flags 0x0001 and
        // length 3,000; with checksums off, bit 0x0002 is added and the CRC field is 0.
        var flags = (ushort)((wasCompressed ? StateFormat.SectionFlagCompressed : 0) |
                             (ChecksumsEnabled ? 0 : StateFormat.SectionFlagUnchecked));

        WriteUInt32(section.Id);
        WriteUInt16(section.Version);
        WriteUInt16(flags);
        WriteUInt32(checked((uint)storedLength));
        // GetBuffer exposes the stream's whole backing array, so only its first compressedLength
        // bytes are written.
        WriteBytes(wasCompressed
            ? new ReadOnlySpan<byte>(compressed!.GetBuffer(), 0, compressedLength)
            : rawPayload);
        // The CRC is taken over the uncompressed payload, which StateReader checks after
        // decompressing.
        WriteUInt32(ChecksumsEnabled ? StateCrc32.Compute(rawPayload) : 0);
    }

    /// <summary>
    /// Copies the written bytes into a new array.
    /// </summary>
    public byte[] ToArray() => _buffer.WrittenSpan.ToArray();

    /// <summary>
    /// Keeps the allocated buffer; only the written count returns to zero.
    /// </summary>
    public void Reset() => _buffer.ResetWrittenCount();
}
