/*
 * Reads values in sequence from state data; StateReader implements it little-endian, throwing
 * InvalidStateException when data runs short.
 */
namespace BraraTec.Core;

public interface IStateReader
{
    int Remaining { get; }
    byte ReadByte();
    ushort ReadUInt16();
    uint ReadUInt32();
    ulong ReadUInt64();
    int ReadInt32();
    long ReadInt64();
    float ReadSingle();
    double ReadDouble();
    bool ReadBoolean();
    void ReadBytes(Span<byte> destination);
    string ReadString();
}
