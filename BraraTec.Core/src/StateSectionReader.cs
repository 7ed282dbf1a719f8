/*
 * A StateReader over one decoded section payload, carrying the header's Id and Version.
 */
namespace BraraTec.Core;

public sealed class StateSectionReader : StateReader
{
    internal StateSectionReader(uint id, ushort version, ReadOnlyMemory<byte> payload, int storedLength, bool compressed)
        : base(payload)
    {
        Id = id;
        Version = version;
        // PayloadLength is the decoded size and StoredLength the size in the data; they are equal
        // unless Compressed is true.
        PayloadLength = payload.Length;
        StoredLength = storedLength;
        Compressed = compressed;
    }

    public uint Id { get; }
    public ushort Version { get; }
    public int PayloadLength { get; }
    public int StoredLength { get; }
    public bool Compressed { get; }
}
