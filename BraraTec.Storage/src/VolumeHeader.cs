using System.Buffers.Binary;
using System.Text;

namespace BraraTec.Storage;

/// <summary>
/// The fields of an Opera File Access Manager volume header that the storage layer reads.
/// </summary>
public readonly struct VolumeHeader
{
    /// <summary>Size of the header record at the start of sector zero.</summary>
    public const int Size = 132;

    /// <summary>Byte offset of the volume block count field in sector zero.</summary>
    public const int BlockCountOffset = 80;

    private VolumeHeader(byte recordType, byte flags, string comment, string label, uint id, uint blockSize, uint blockCount, uint rootDirectoryId, uint rootDirectoryBlocks, uint rootDirectoryBlockSize, uint firstRootDirectoryCopy, uint lastRootDirectoryCopy)
    {
        RecordType = recordType;
        Flags = flags;
        Comment = comment;
        Label = label;
        Id = id;
        BlockSize = blockSize;
        BlockCount = blockCount;
        RootDirectoryId = rootDirectoryId;
        RootDirectoryBlocks = rootDirectoryBlocks;
        RootDirectoryBlockSize = rootDirectoryBlockSize;
        FirstRootDirectoryCopy = firstRootDirectoryCopy;
        LastRootDirectoryCopy = lastRootDirectoryCopy;
    }

    /// <summary>First byte of sector zero. Value 1 identifies a volume header.</summary>
    public byte RecordType { get; }

    /// <summary>Header flags.</summary>
    public byte Flags { get; }

    /// <summary>Volume comment, up to 32 characters.</summary>
    public string Comment { get; }

    /// <summary>Volume label, up to 32 characters.</summary>
    public string Label { get; }

    /// <summary>32-bit volume identifier.</summary>
    public uint Id { get; }

    /// <summary>Block size of the volume in bytes.</summary>
    public uint BlockSize { get; }

    /// <summary>Total number of blocks on the volume.</summary>
    public uint BlockCount { get; }

    /// <summary>Identifier of the root directory.</summary>
    public uint RootDirectoryId { get; }

    /// <summary>Number of blocks allocated to the root directory.</summary>
    public uint RootDirectoryBlocks { get; }

    /// <summary>Number of bytes actually used in the root directory.</summary>
    public uint RootDirectoryBlockSize { get; }

    /// <summary>Root-directory copy field at header offset 100.</summary>
    public uint FirstRootDirectoryCopy { get; }

    /// <summary>Root-directory copy field at header offset 96.</summary>
    public uint LastRootDirectoryCopy { get; }

    /// <summary>
    /// Parses the header record from the first bytes of a volume header sector.
    /// </summary>
    /// <param name="sector">The first bytes of sector zero; at least <see cref="Size"/> bytes.</param>
    /// <returns>The parsed header.</returns>
    /// <exception cref="ArgumentException"><paramref name="sector"/> is shorter than <see cref="Size"/>.</exception>
    public static VolumeHeader Parse(ReadOnlySpan<byte> sector)
    {
        // Checking against Size alone is enough for every read below, since none goes past byte
        // 104. A short span fails here instead of throwing out of range partway through parsing.
        if (sector.Length < Size)
        {
            throw new ArgumentException($"A volume header needs at least {Size} bytes.", nameof(sector));
        }

        // Offsets 8 and 40 each take a 32-byte string field and 72 through 100 are big-endian
        // 32-bit words. The last word read ends at byte 104, which is inside the 132-byte minimum.
        // The field at offset 100 becomes the first root copy and the one at 96 the last, matching
        // the writer in NvramImage.
        return new VolumeHeader(
            recordType: sector[0],
            flags: sector[7],
            comment: ReadString(sector.Slice(8, 32)),
            label: ReadString(sector.Slice(40, 32)),
            id: BinaryPrimitives.ReadUInt32BigEndian(sector[72..]),
            blockSize: BinaryPrimitives.ReadUInt32BigEndian(sector[76..]),
            blockCount: BinaryPrimitives.ReadUInt32BigEndian(sector[BlockCountOffset..]),
            rootDirectoryId: BinaryPrimitives.ReadUInt32BigEndian(sector[84..]),
            rootDirectoryBlocks: BinaryPrimitives.ReadUInt32BigEndian(sector[88..]),
            rootDirectoryBlockSize: BinaryPrimitives.ReadUInt32BigEndian(sector[92..]),
            firstRootDirectoryCopy: BinaryPrimitives.ReadUInt32BigEndian(sector[100..]),
            lastRootDirectoryCopy: BinaryPrimitives.ReadUInt32BigEndian(sector[96..]));
    }

    /// <summary>
    /// Reads and parses the volume header from sector zero of a disc.
    /// </summary>
    /// <param name="disc">The disc image; must not be <see langword="null"/>.</param>
    /// <returns>The parsed header; <see langword="null"/> when the image contains no sectors.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="disc"/> is null.</exception>
    public static VolumeHeader? TryRead(BraraTec.Core.IDiscSource disc)
    {
        ArgumentNullException.ThrowIfNull(disc);
        // An empty image has no sector zero to read, so it gives null rather than an exception.
        if (disc.SectorCount == 0)
        {
            return null;
        }

        // The buffer is a full 2048-byte sector even though only the first 132 bytes are parsed,
        // because ReadSector fills a whole sector.
        byte[] sector = new byte[2048];
        disc.ReadSector(0, sector);
        return Parse(sector);
    }

    /// <summary>
    /// Fields are fixed-width and zero-terminated. If no zero byte is found, all 32 bytes are used,
    /// so a full-length name is still read whole.
    /// </summary>
    private static string ReadString(ReadOnlySpan<byte> bytes)
    {
        int terminator = bytes.IndexOf((byte)0);
        if (terminator < 0)
        {
            terminator = bytes.Length;
        }

        // Non-ASCII bytes are not rejected; the ASCII decoder replaces them.
        return Encoding.ASCII.GetString(bytes[..terminator]);
    }
}
