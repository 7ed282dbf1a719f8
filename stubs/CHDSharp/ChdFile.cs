// A small replacement for the unserved CHDSharp package. It reads CHD v4 images (uncompressed or
// zlib hunks, as ChdEncoder writes them) and v5 images with an uncompressed hunk map. Compressed v5
// maps and the lzma/huff/flac/zstd/cd* codecs, and parent (delta) images, are refused with a clear
// ChdError.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using CHDSharp.Models;

namespace CHDSharp;

public sealed class ChdFile : IDisposable
{
    private const int CdFrameBytes = 2448;
    private const int CdTrackPadding = 4;
    private const uint MetaCht2 = 0x43485432; // CHT2
    private const uint MetaChtr = 0x43485452; // CHTR
    private const uint MetaHardDisk = 0x47444444; // GDDD

    private readonly FileStream _stream;
    private readonly int _version;
    private readonly uint _compression;
    private readonly byte[] _map;
    private readonly int[] _trackFrameStart = [];
    private readonly Dictionary<uint, byte[]> _hunks = [];
    private int _readAhead = 1;

    private ChdFile(FileStream stream, int version, uint compression, uint hunkBytes, uint unitBytes,
        ulong totalBytes, byte[] map, List<ChdTrackInfo>? tracks)
    {
        _stream = stream;
        _version = version;
        _compression = compression;
        HunkBytes = hunkBytes;
        UnitBytes = unitBytes;
        TotalBytes = totalBytes;
        _map = map;
        Tracks = tracks;
        if (tracks is not null)
        {
            // CD tracks are stored padded to a multiple of four frames; logical LBAs skip the padding.
            _trackFrameStart = new int[tracks.Count];
            int frame = 0;
            for (int i = 0; i < tracks.Count; i++)
            {
                _trackFrameStart[i] = frame;
                frame += (tracks[i].Frames + CdTrackPadding - 1) / CdTrackPadding * CdTrackPadding;
            }
        }
    }

    public bool IsCd => Tracks is not null;
    public IReadOnlyList<ChdTrackInfo>? Tracks { get; }
    private uint HunkBytes { get; }
    public uint UnitBytes { get; }
    public ulong TotalBytes { get; }

    public static ChdError Open(string path, out ChdFile? chd)
    {
        chd = null;
        if (!File.Exists(path)) return ChdError.FileNotFound;
        FileStream stream;
        try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ChdError.ReadError; }
        try
        {
            ChdError error = Parse(stream, out chd);
            if (error != ChdError.None) stream.Dispose();
            return error;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or OverflowException)
        {
            stream.Dispose();
            return ChdError.InvalidFile;
        }
    }

    /// <summary>Parent (delta) images are not supported by this reader.</summary>
    public static ChdError Open(string path, string parentPath, out ChdFile? chd)
    {
        chd = null;
        // The parent path is never opened or checked. Any existing child file gives
        // RequiresParent, so delta images cannot be read through this stub, even when the parent
        // is present.
        return File.Exists(path) ? ChdError.RequiresParent : ChdError.FileNotFound;
    }

    private static ChdError Parse(FileStream stream, out ChdFile? chd)
    {
        chd = null;
        var header = new byte[124];
        if (stream.Length < 108) return ChdError.InvalidFile;
        stream.ReadExactly(header, 0, (int)Math.Min(header.Length, stream.Length));
        if (!header.AsSpan(0, 8).SequenceEqual("MComprHD"u8)) return ChdError.InvalidFile;
        int version = (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(12));
        if (version == 4)
        {
            uint flags = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(16));
            if ((flags & 1) != 0) return ChdError.RequiresParent;
            uint compression = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(20));
            if (compression > 1) return ChdError.UnsupportedCompression;
            uint hunks = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(24));
            ulong logical = BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(28));
            ulong metaOffset = BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(36));
            uint hunkBytes = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(44));
            var map = new byte[checked((int)hunks * 16)];
            stream.Position = 108;
            stream.ReadExactly(map);
            var meta = ReadMetadata(stream, metaOffset);
            var tracks = ParseTracks(meta, out bool badTracks);
            if (badTracks) return ChdError.InvalidMetadata;
            // v4 stores no unit size: CD images use whole frames, others the hard-disk sector size.
            uint unitBytes = tracks is not null ? CdFrameBytes : ParseSectorBytes(meta) ?? hunkBytes;
            chd = new ChdFile(stream, 4, compression, hunkBytes, unitBytes, logical, map, tracks);
            return ChdError.None;
        }

        if (version == 5)
        {
            uint compressor = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(16));
            // Any non-zero first compressor is refused, not only the compressed hunk map. v5
            // images made by chdman with its default codecs therefore stop here.
            if (compressor != 0) return ChdError.UnsupportedCompression;
            if (header.AsSpan(104, 20).ContainsAnyExcept((byte)0)) return ChdError.RequiresParent;
            ulong logical = BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(32));
            ulong mapOffset = BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(40));
            ulong metaOffset = BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(48));
            uint hunkBytes = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(56));
            uint unitBytes = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(60));
            if (hunkBytes == 0) return ChdError.InvalidFile;
            var map = new byte[checked((int)((logical + hunkBytes - 1) / hunkBytes) * 4)];
            stream.Position = (long)mapOffset;
            stream.ReadExactly(map);
            var tracks = ParseTracks(ReadMetadata(stream, metaOffset), out bool badTracks);
            if (badTracks) return ChdError.InvalidMetadata;
            chd = new ChdFile(stream, 5, 0, hunkBytes, unitBytes, logical, map, tracks);
            return ChdError.None;
        }

        return ChdError.UnsupportedVersion;
    }

    private static List<(uint Tag, byte[] Data)> ReadMetadata(FileStream stream, ulong offset)
    {
        var entries = new List<(uint, byte[])>();
        Span<byte> head = stackalloc byte[16];
        // The entry count bound keeps a looping chain from running forever.
        while (offset != 0 && entries.Count < 1024)
        {
            stream.Position = (long)offset;
            stream.ReadExactly(head);
            uint tag = BinaryPrimitives.ReadUInt32BigEndian(head);
            int length = (int)(BinaryPrimitives.ReadUInt32BigEndian(head[4..]) & 0xFFFFFF);
            offset = BinaryPrimitives.ReadUInt64BigEndian(head[8..]);
            var data = new byte[length];
            stream.ReadExactly(data);
            entries.Add((tag, data));
        }
        return entries;
    }

    private static List<ChdTrackInfo>? ParseTracks(List<(uint Tag, byte[] Data)> meta, out bool invalid)
    {
        invalid = false;
        List<ChdTrackInfo>? tracks = null;
        foreach (var (tag, data) in meta)
        {
            if (tag != MetaCht2 && tag != MetaChtr) continue;
            var fields = ParseFields(data);
            if (!fields.TryGetValue("TRACK", out var number) || !fields.TryGetValue("TYPE", out var type) ||
                !fields.TryGetValue("FRAMES", out var frames) ||
                !ChdTrackInfo.TryParseType(type, out var trackType, out int dataSize) ||
                !int.TryParse(number, out int trackNumber) || !int.TryParse(frames, out int frameCount))
            {
                invalid = true;
                return null;
            }
            (tracks ??= []).Add(new ChdTrackInfo
            {
                TrackNumber = trackNumber, TrackType = trackType, Frames = frameCount, DataSize = dataSize,
            });
        }
        tracks?.Sort((a, b) => a.TrackNumber.CompareTo(b.TrackNumber));
        return tracks;
    }

    private static uint? ParseSectorBytes(List<(uint Tag, byte[] Data)> meta)
    {
        foreach (var (tag, data) in meta)
        {
            if (tag == MetaHardDisk && ParseFields(data).TryGetValue("BPS", out var bps) && uint.TryParse(bps, out uint value))
                return value;
        }
        return null;
    }

    /// <summary>Splits "KEY:value KEY:value" or "KEY:value,KEY:value" text.</summary>
    private static Dictionary<string, string> ParseFields(byte[] data)
    {
        var text = Encoding.ASCII.GetString(data).TrimEnd('\0');
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in text.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = part.IndexOf(':');
            if (colon > 0) fields[part[..colon]] = part[(colon + 1)..];
        }
        return fields;
    }

    /// <summary>Sets how many hunks are decoded and kept per miss.</summary>
    public void ConfigureReadAhead(int hunks) => _readAhead = Math.Max(1, hunks);

    /// <summary>Reads the 2352 data bytes of logical CD frame <paramref name="lba"/>.</summary>
    public ChdError ReadSector(uint lba, byte[] buffer)
    {
        if (Tracks is null) return ChdError.InvalidMetadata;
        long logical = lba;
        for (int i = 0; i < Tracks.Count; i++)
        {
            if (logical < Tracks[i].Frames)
            {
                long frame = _trackFrameStart[i] + logical;
                // Only the first 2352 bytes of each 2448-byte stored frame are copied. The 96
                // subcode bytes stored after them in the frame cannot be read through this method.
                return Read((ulong)(frame * CdFrameBytes), buffer, 0, 2352);
            }
            logical -= Tracks[i].Frames;
        }
        return ChdError.HunkOutOfRange;
    }

    /// <summary>Reads logical bytes from the image.</summary>
    public ChdError Read(ulong offset, byte[] buffer, int bufferOffset, int count)
    {
        if (offset + (ulong)count > TotalBytes) return ChdError.HunkOutOfRange;
        while (count > 0)
        {
            uint hunk = (uint)(offset / HunkBytes);
            int within = (int)(offset % HunkBytes);
            ChdError error = GetHunk(hunk, out byte[]? data);
            if (error != ChdError.None) return error;
            int chunk = Math.Min(count, (int)HunkBytes - within);
            Buffer.BlockCopy(data!, within, buffer, bufferOffset, chunk);
            offset += (ulong)chunk;
            bufferOffset += chunk;
            count -= chunk;
        }
        return ChdError.None;
    }

    private ChdError GetHunk(uint hunk, out byte[]? data)
    {
        if (_hunks.TryGetValue(hunk, out data)) return ChdError.None;
        if (_hunks.Count + _readAhead > 64) _hunks.Clear();
        uint hunkCount = (uint)(_map.Length / (_version == 4 ? 16 : 4));
        for (uint next = hunk; next < Math.Min(hunkCount, hunk + (uint)_readAhead); next++)
        {
            if (_hunks.ContainsKey(next)) continue;
            ChdError error = DecodeHunk(next, 0, out var decoded);
            if (error != ChdError.None) return error;
            _hunks[next] = decoded;
        }
        data = _hunks[hunk];
        return ChdError.None;
    }

    private ChdError DecodeHunk(uint hunk, int depth, out byte[] data)
    {
        data = new byte[HunkBytes];
        try
        {
            if (_version == 5)
            {
                ulong block = BinaryPrimitives.ReadUInt32BigEndian(_map.AsSpan((int)hunk * 4));
                if (block != 0)
                {
                    _stream.Position = (long)(block * HunkBytes);
                    _stream.ReadExactly(data);
                }
                return ChdError.None;
            }

            var entry = _map.AsSpan((int)hunk * 16, 16);
            ulong offset = BinaryPrimitives.ReadUInt64BigEndian(entry);
            // Bytes 8 to 11 of each v4 entry, which hold the hunk's CRC-32 in the CHD format, are
            // never read. A damaged hunk is therefore returned without the CRC check a full CHD
            // reader makes.
            int length = BinaryPrimitives.ReadUInt16BigEndian(entry[12..]) | (entry[14] << 16);
            switch (entry[15] & 0xF)
            {
                case 1: // compressed
                    if (_compression != 1) return ChdError.UnsupportedCompression;
                    var packed = new byte[length];
                    _stream.Position = (long)offset;
                    _stream.ReadExactly(packed);
                    using (var inflate = new DeflateStream(new MemoryStream(packed), CompressionMode.Decompress))
                        inflate.ReadExactly(data);
                    return ChdError.None;
                case 2: // uncompressed
                    _stream.Position = (long)offset;
                    _stream.ReadExactly(data);
                    return ChdError.None;
                case 3: // mini: the offset field repeated over the hunk
                    var pattern = entry[..8].ToArray();
                    for (int i = 0; i < data.Length; i++) data[i] = pattern[i % 8];
                    return ChdError.None;
                case 4: // a copy of another hunk of this image
                    // A self-hunk reference is followed only when it points to an earlier hunk and
                    // the chain is under eight steps deep. Any other reference gives InvalidFile.
                    return depth < 8 && offset < hunk ? DecodeHunk((uint)offset, depth + 1, out data) : ChdError.InvalidFile;
                case 5:
                    return ChdError.RequiresParent;
                default:
                    return ChdError.InvalidFile;
            }
        }
        catch (InvalidDataException) { return ChdError.DecompressionError; }
        catch (EndOfStreamException) { return ChdError.ReadError; }
        catch (IOException) { return ChdError.ReadError; }
    }

    public void Dispose() => _stream.Dispose();
}
