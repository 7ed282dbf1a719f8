/*
 * Appends values in sequence; StateWriter implements it little-endian, with floats as raw bits,
 * booleans as one byte and strings as an Int32 UTF-8 byte count plus bytes, mirroring
 * IStateReader.
 */
namespace BraraTec.Core;

public interface IStateWriter
{
    int Length { get; }
    void WriteByte(byte value);
    void WriteUInt16(ushort value);
    void WriteUInt32(uint value);
    void WriteUInt64(ulong value);
    void WriteInt32(int value);
    void WriteInt64(long value);
    void WriteSingle(float value);
    void WriteDouble(double value);
    void WriteBoolean(bool value);
    void WriteBytes(ReadOnlySpan<byte> value);
    void WriteString(string value);
}
