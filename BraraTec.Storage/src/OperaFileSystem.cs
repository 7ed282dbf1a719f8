/*
 * Mounts a read-only 3DO Opera volume by reading and validating the volume header at the start of
 * the disc image, then walking the directory tree from the root copy into one flat list of entries
 * with backslash-joined paths. Directory parsing follows chains of directory blocks, records every
 * visited block to reject cycles and shared directories, and caps depth, copy counts and entry
 * totals. ReadFile maps a byte offset in a file onto physical blocks using that entry's
 * burst-and-gap layout. All disc access goes through the nested DiscReader, which splits byte
 * ranges into whole-sector reads.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using BraraTec.Core;
using Serilog;

namespace BraraTec.Storage;

/// <summary>
/// Provides read-only 3DO Opera volume navigation and file-data access.
/// </summary>
public sealed class OperaFileSystem
{
    /// <summary>
    /// A directory block header holds the signed next-block offset at byte 0, the used block size
    /// at byte 12 and the first entry offset at byte 16.
    /// </summary>
    private const int DirectoryHeaderSize = 20;
    /// <summary>
    /// The fixed part of an entry has the copy count at byte 64 and the first copy LBA at byte 68.
    /// Extra copy LBAs follow it at 4 bytes each.
    /// </summary>
    private const int DirectoryEntrySize = 72;
    private const int MaxCopies = 64;
    private const int MaxDirectoryDepth = 64;
    private const int MaxEntries = 1_000_000;
    /// <summary>
    /// The entry type is in the low four bits of the flags word. Bits 30 and 31, defined below,
    /// mark the last entry in a block and in a directory.
    /// </summary>
    private const uint DirectoryEntryTypeMask = 0xF;
    private const uint DirectoryEntryTypeFile = 2;
    private const uint DirectoryEntryTypeSpecial = 6;
    private const uint DirectoryEntryTypeFolder = 7;
    private const uint DirectoryEntryPositionLastInBlock = 0x4000_0000;
    private const uint DirectoryEntryPositionLastInDirectory = 0x8000_0000;

    private readonly DiscReader _reader;
    private readonly uint _blockSize;
    private readonly List<OperaFileEntry> _entries = [];
    /// <summary>
    /// Holds every directory block LBA visited anywhere in the tree, so a block reached twice is
    /// caught both as a cycle and as a directory listed in two parents.
    /// </summary>
    private readonly HashSet<uint> _directoryBlocks = [];
    /// <summary>
    /// Sized for the largest allowed entry: 72 + 64 * 4 = 328 bytes. It is reused for every entry.
    /// </summary>
    private readonly byte[] _entryBuffer = new byte[DirectoryEntrySize + (MaxCopies * 4)];

    private OperaFileSystem(IDiscSource disc, VolumeHeader header)
    {
        _reader = new DiscReader(disc);
        _blockSize = header.BlockSize;
        Label = header.Label;
        Comment = header.Comment;

        uint firstCopy = header.FirstRootDirectoryCopy;
        // The root gets flags 0, a burst of 1, a gap of 0 and a one-element copy list. Its size is
        // 0 because the header gives only a block count.
        _entries.Add(new OperaFileEntry(
            "\\",
            "\\",
            true,
            0,
            firstCopy,
            0,
            _blockSize,
            header.RootDirectoryBlocks,
            1,
            0,
            [firstCopy]));
        // Parsing runs inside the constructor and fills _entries. Entries exposes that same list
        // afterwards.
        ParseDirectory(firstCopy, "\\", depth: 0);
        Entries = _entries;
    }

    /// <summary>Gets the volume label.</summary>
    public string Label { get; }

    /// <summary>Gets the volume comment.</summary>
    public string Comment { get; }

    /// <summary>Gets all enumerated entries, including the synthetic root.</summary>
    public IReadOnlyList<OperaFileEntry> Entries { get; }

    /// <summary>Mounts an Opera volume from a disc image.</summary>
    public static OperaFileSystem Mount(IDiscSource disc)
    {
        ArgumentNullException.ThrowIfNull(disc);
        if (disc.SectorCount == 0)
        {
            throw new InvalidDataException("The disc image has no sectors.");
        }

        // Reads the first 132 bytes of the image. DiscReader spans sectors if the sector size is
        // smaller.
        var firstSector = new byte[132];
        var reader = new DiscReader(disc);
        reader.ReadAt(0, firstSector);
        VolumeHeader header = VolumeHeader.Parse(firstSector);
        if (header.RecordType != 1)
        {
            throw new InvalidDataException(
                $"The disc does not contain a formatted 3DO volume (record type {header.RecordType}).");
        }

        uint blockSize = header.BlockSize;
        // Accepts block sizes from 512 through 65,536 inclusive.
        if (blockSize is 0 or < 512 or > 65_536)
        {
            throw new InvalidDataException($"The 3DO volume header has an invalid block size ({header.BlockSize}).");
        }

        // A root-directory block size of zero is tolerated. Any other value must match the volume
        // block size.
        if (header.RootDirectoryBlockSize != 0 && header.RootDirectoryBlockSize != header.BlockSize)
        {
            throw new InvalidDataException(
                $"The 3DO volume header has mismatched block sizes ({header.BlockSize} and " +
                $"{header.RootDirectoryBlockSize}).");
        }
        if (header.FirstRootDirectoryCopy == 0)
        {
            throw new InvalidDataException("The 3DO volume header has no root-directory copy.");
        }

        return new OperaFileSystem(disc, header);
    }

    /// <summary>
    /// Reads file data directly through the entry's copy-0 layout and returns the bytes copied.
    /// </summary>
    public int ReadFile(OperaFileEntry entry, long offset, Span<byte> destination)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        if (entry.IsDirectory)
        {
            throw new InvalidOperationException($"The Opera entry '{entry.Path}' is a directory.");
        }

        // Reads at or past the end of the file return 0 instead of throwing.
        if (destination.IsEmpty || offset >= (long)entry.Size)
        {
            return 0;
        }

        // A block size of zero falls back to the volume's block size, and a burst of zero is
        // treated as 1.
        uint blockSize = entry.BlockSize == 0 ? _blockSize : entry.BlockSize;
        uint burst = entry.Burst == 0 ? 1 : entry.Burst;
        // Data is laid out in groups of burst consecutive blocks, each followed by gap skipped
        // blocks. For example, with burst 2 and gap 3 the stride is 5, so logical block 5 is group
        // 2, offset 1, and maps to Lba + 11.
        ulong stride = (ulong)burst + entry.Gap;
        // Caps the copy at both the destination length and the bytes left in the file.
        long available = Math.Min(destination.Length, (long)entry.Size - offset);
        int copied = 0;
        while (available > 0)
        {
            ulong logicalBlock = (ulong)offset / blockSize;
            int blockOffset = checked((int)((ulong)offset % blockSize));
            ulong group = logicalBlock / burst;
            ulong blockInGroup = logicalBlock % burst;
            ulong physicalBlock = entry.Lba + (group * stride) + blockInGroup;

            // Keeps physicalBlock * blockSize within a long before the multiplication below.
            if (physicalBlock > (ulong)long.MaxValue / blockSize)
            {
                throw new InvalidDataException($"The Opera entry '{entry.Path}' has an invalid data block.");
            }

            long byteOffset = (long)physicalBlock * blockSize + (uint)blockOffset;
            // A chunk never crosses a block boundary, because the next logical block may not be
            // physically adjacent. With blockSize 2048 and offset 3000, the chunk starts 952 bytes
            // into logical block 1 and is at most 1096 bytes long.
            int chunkLength = (int)Math.Min((ulong)available, (ulong)(blockSize - blockOffset));
            _reader.ReadAt(byteOffset, destination.Slice(copied, chunkLength));
            copied += chunkLength;
            offset += chunkLength;
            available -= chunkLength;
        }

        return copied;
    }

    private void ParseDirectory(uint firstBlock, string parentPath, int depth)
    {
        if (depth > MaxDirectoryDepth)
        {
            throw new InvalidDataException("The 3DO directory tree is deeper than the supported limit.");
        }

        // Rejects a directory whose first block was already visited, whether through a parent
        // cycle or another parent.
        if (!_directoryBlocks.Add(firstBlock))
        {
            throw new InvalidDataException($"The 3DO directory at LBA {firstBlock} is referenced more than once.");
        }

        uint block = firstBlock;
        // Names are tracked case-insensitively per directory, across all of its chained blocks.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            // The first pass sees firstBlock already added by the check above, so it is exempted
            // here. Later blocks are positive offsets from firstBlock and can never equal it.
            if (!_directoryBlocks.Add(block) && block != firstBlock)
            {
                throw new InvalidDataException($"The 3DO directory at LBA {firstBlock} contains a block cycle.");
            }

            long blockOffset = (long)block * _blockSize;
            var header = new byte[DirectoryHeaderSize];
            _reader.ReadAt(blockOffset, header);
            // The next-block value is relative to the directory's first block, not the current
            // one. A negative value ends the chain, and zero is rejected below.
            int nextBlock = BinaryPrimitives.ReadInt32BigEndian(header);
            uint blockSize = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(12));
            uint firstEntryOffset = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(16));
            if (firstEntryOffset < DirectoryHeaderSize || firstEntryOffset >= _blockSize)
            {
                throw new InvalidDataException(
                    $"The 3DO directory at LBA {block} has an invalid entry offset ({firstEntryOffset}).");
            }

            // The header's block size marks how far this block is used. It is honoured only if it
            // lies past the first entry and within the volume block size; otherwise the whole
            // block is scanned.
            long usedEnd = blockSize > firstEntryOffset && blockSize <= _blockSize
                ? blockOffset + blockSize
                : blockOffset + _blockSize;
            long entryOffset = blockOffset + firstEntryOffset;
            // Scanning stops once a fixed 72-byte entry no longer fits before usedEnd.
            while (entryOffset + DirectoryEntrySize <= usedEnd)
            {
                bool lastInDirectory = ReadDirectoryEntry(
                    entryOffset,
                    parentPath,
                    depth,
                    names,
                    out bool lastInBlock,
                    out int entryBytes);
                // Checked after reading, because trailing copy LBAs can push an entry past the
                // used area.
                if (entryOffset + entryBytes > usedEnd)
                {
                    throw new InvalidDataException(
                        $"The 3DO directory at LBA {block} has an entry past the end of its block.");
                }

                entryOffset += entryBytes;
                // The last-in-directory flag ends parsing even if further blocks are chained.
                if (lastInDirectory)
                {
                    return;
                }

                // The last-in-block flag moves on to the next chained block without scanning the
                // rest of this one.
                if (lastInBlock)
                {
                    break;
                }
            }

            if (nextBlock <= 0)
            {
                if (nextBlock < 0)
                {
                    return;
                }

                throw new InvalidDataException(
                    $"The 3DO directory at LBA {block} has an invalid next block ({nextBlock}).");
            }

            // For example, firstBlock 100 with nextBlock 3 continues at LBA 103.
            long nextLba = firstBlock + nextBlock;
            if (nextLba <= 0 || nextLba > uint.MaxValue)
            {
                throw new InvalidDataException(
                    $"The 3DO directory at LBA {block} has an invalid next block ({nextBlock}).");
            }

            block = checked((uint)nextLba);
        }
    }

    private bool ReadDirectoryEntry(
        long offset,
        string parentPath,
        int depth,
        HashSet<string> names,
        out bool lastInBlock,
        out int entryBytes)
    {
        ArgumentNullException.ThrowIfNull(names);
        // The fixed part is read first, and the copy LBAs are read only once their count is known.
        _reader.ReadAt(offset, _entryBuffer.AsSpan(0, DirectoryEntrySize));
        uint rawFlags = BinaryPrimitives.ReadUInt32BigEndian(_entryBuffer);
        uint blockSize = BinaryPrimitives.ReadUInt32BigEndian(_entryBuffer.AsSpan(12));
        uint byteCount = BinaryPrimitives.ReadUInt32BigEndian(_entryBuffer.AsSpan(16));
        uint blockCount = BinaryPrimitives.ReadUInt32BigEndian(_entryBuffer.AsSpan(20));
        uint burst = BinaryPrimitives.ReadUInt32BigEndian(_entryBuffer.AsSpan(24));
        uint gap = BinaryPrimitives.ReadUInt32BigEndian(_entryBuffer.AsSpan(28));
        uint copies = BinaryPrimitives.ReadUInt32BigEndian(_entryBuffer.AsSpan(64));
        if (copies > MaxCopies)
        {
            throw new InvalidDataException($"The 3DO directory entry at byte {offset} has too many copies.");
        }

        // The entry length includes the extra copy LBAs, so the caller advances correctly even
        // when this entry is skipped below.
        entryBytes = DirectoryEntrySize + ((int)copies * 4);
        // Element 0 holds the LBA from byte 68, and elements 1 through copies hold the trailing
        // LBAs, so the array has copies + 1 elements.
        var copyBlocks = new uint[(int)copies + 1];
        copyBlocks[0] = BinaryPrimitives.ReadUInt32BigEndian(_entryBuffer.AsSpan(68));
        if (copies > 0)
        {
            _reader.ReadAt(offset + DirectoryEntrySize, _entryBuffer.AsSpan(DirectoryEntrySize, (int)copies * 4));
            for (int i = 1; i <= copies; i++)
            {
                copyBlocks[i] = BinaryPrimitives.ReadUInt32BigEndian(
                    _entryBuffer.AsSpan(DirectoryEntrySize + ((i - 1) * 4)));
            }
        }

        lastInBlock = (rawFlags & DirectoryEntryPositionLastInBlock) != 0;
        bool lastInDirectory = (rawFlags & DirectoryEntryPositionLastInDirectory) != 0;
        uint type = rawFlags & DirectoryEntryTypeMask;
        // Entries of any other type are skipped, but their position flags still govern the scan.
        if (type is not (DirectoryEntryTypeFile or DirectoryEntryTypeSpecial or DirectoryEntryTypeFolder))
        {
            return lastInDirectory;
        }

        // The name field is 32 bytes starting at byte 32.
        string name = NormalizeName(ReadName(_entryBuffer.AsSpan(32, 32)));
        if (name.Length == 0)
        {
            Log.Debug(
                "Skipping the unnamed 3DO directory entry at byte {Offset} (type {Type}).",
                offset,
                type);
            return lastInDirectory;
        }

        // Deduplication happens before the path is built, so sibling paths differ even when names
        // differ only by case.
        name = MakeUniqueName(name, names);
        string path = string.Equals(parentPath, "\\", StringComparison.Ordinal)
            ? "\\" + name
            : parentPath + "\\" + name;
        if (type == DirectoryEntryTypeFolder)
        {
            if (copyBlocks[0] == 0)
            {
                throw new InvalidDataException($"The 3DO directory '{path}' has no data block.");
            }

            // When the byte count is zero, a folder's size is its block count times its block
            // size, for example 3 * 2048 = 6144.
            ulong folderSize = byteCount != 0
                ? byteCount
                : (ulong)blockCount * blockSize;
            _entries.Add(new OperaFileEntry(
                path,
                name,
                true,
                folderSize,
                copyBlocks[0],
                rawFlags,
                blockSize,
                blockCount,
                burst,
                gap,
                copyBlocks));
            if (_entries.Count > MaxEntries)
            {
                throw new InvalidDataException("The 3DO directory tree contains too many entries.");
            }

            // Recursion reuses _entryBuffer, which is safe because every field of this entry is
            // already in locals or copyBlocks.
            ParseDirectory(copyBlocks[0], path, depth + 1);
        }
        else
        {
            _entries.Add(new OperaFileEntry(
                path,
                name,
                false,
                byteCount,
                copyBlocks[0],
                rawFlags,
                blockSize,
                blockCount,
                burst,
                gap,
                copyBlocks));
            if (_entries.Count > MaxEntries)
            {
                throw new InvalidDataException("The 3DO directory tree contains too many entries.");
            }
        }

        return lastInDirectory;
    }

    private static string ReadName(ReadOnlySpan<byte> bytes)
    {
        // The name ends at the first NUL byte, or fills the whole field if there is none.
        int terminator = bytes.IndexOf((byte)0);
        if (terminator >= 0)
        {
            bytes = bytes[..terminator];
        }

        // Trailing whitespace is trimmed, so an all-space name becomes empty and its entry is
        // skipped.
        return Encoding.Latin1.GetString(bytes).TrimEnd();
    }

    private static string NormalizeName(string name)
    {
        // "." and ".." are replaced so no entry's path contains a current- or parent-directory
        // segment.
        if (name is "." or "..")
        {
            return "_";
        }

        // A backslash is replaced because it is the path separator used for Path.
        return name.Contains('\\') ? name.Replace('\\', '_') : name;
    }

    private static string MakeUniqueName(string name, HashSet<string> names)
    {
        if (names.Add(name))
        {
            return name;
        }

        // Only a dot after the first character splits off an extension. For example, a second
        // "DATA.BIN" becomes "DATA (2).BIN", while a second ".cfg" becomes ".cfg (2)".
        int extension = name.LastIndexOf('.');
        string stem = extension > 0 ? name[..extension] : name;
        string suffix = extension > 0 ? name[extension..] : string.Empty;
        // The counter rises until an unused candidate is found. Each candidate is added to the
        // set, so later duplicates skip it.
        for (int index = 2;; index++)
        {
            string candidate = string.Create(CultureInfo.InvariantCulture, $"{stem} ({index}){suffix}");
            if (names.Add(candidate))
            {
                return candidate;
            }
        }
    }

    private sealed class DiscReader
    {
        private readonly IDiscSource _disc;
        /// <summary>
        /// One sector buffer is reused for every read through this reader.
        /// </summary>
        private readonly byte[] _sector;

        internal DiscReader(IDiscSource disc)
        {
            _disc = disc;
            _sector = new byte[disc.SectorSize];
        }

        internal void ReadAt(long byteOffset, Span<byte> destination)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(byteOffset);
            while (!destination.IsEmpty)
            {
                // For example, with 2048-byte sectors, byte 5000 falls in sector 2 at offset 904,
                // so at most 1144 bytes come from that sector.
                long lba = byteOffset / _disc.SectorSize;
                if (lba < 0 || lba >= _disc.SectorCount)
                {
                    throw new InvalidDataException($"The disc read at byte {byteOffset} is outside the image.");
                }

                _disc.ReadSector((int)lba, _sector);
                int sectorOffset = (int)(byteOffset % _disc.SectorSize);
                int length = Math.Min(destination.Length, _disc.SectorSize - sectorOffset);
                _sector.AsSpan(sectorOffset, length).CopyTo(destination);
                destination = destination[length..];
                byteOffset += length;
            }
        }
    }
}
