namespace BraraTec.Storage;

/// <summary>
/// One entry of an Opera file system directory.
/// </summary>
public sealed class OperaFileEntry
{
    /// <summary>
    /// The list passed as copies is stored as given. Whether it is shared with the caller depends
    /// on what the caller passes.
    /// </summary>
    internal OperaFileEntry(string path, string name, bool isDirectory, ulong size, uint lba, uint flags, uint blockSize, uint entryLengthBlocks, uint burst, uint gap, IReadOnlyList<uint> copies)
    {
        Path = path;
        Name = name;
        IsDirectory = isDirectory;
        // Size is a 64-bit byte count kept alongside the 32-bit block fields. It is not checked
        // against EntryLengthBlocks times BlockSize.
        Size = size;
        // Lba is kept separate from Copies, and nothing here checks that Lba appears in Copies.
        Lba = lba;
        Flags = flags;
        BlockSize = blockSize;
        EntryLengthBlocks = entryLengthBlocks;
        Burst = burst;
        Gap = gap;
        Copies = copies;
    }

    /// <summary>Full path of the entry.</summary>
    public string Path { get; }

    /// <summary>Entry name as stored on the volume.</summary>
    public string Name { get; }

    /// <summary>Whether the entry is a directory rather than a file.</summary>
    public bool IsDirectory { get; }

    /// <summary>Size of the entry in bytes.</summary>
    public ulong Size { get; }

    /// <summary>Block number of the entry's primary copy.</summary>
    public uint Lba { get; }

    /// <summary>Entry flags.</summary>
    public uint Flags { get; }

    /// <summary>Block size of the entry in bytes.</summary>
    public uint BlockSize { get; }

    /// <summary>Length of the entry in blocks.</summary>
    public uint EntryLengthBlocks { get; }

    /// <summary>Burst value of the entry.</summary>
    public uint Burst { get; }

    /// <summary>Gap value of the entry.</summary>
    public uint Gap { get; }

    /// <summary>Block numbers of all copies of the entry.</summary>
    public IReadOnlyList<uint> Copies { get; }
}
