// A small replacement for the unserved MDSSharp package: reads a version 1 Alcohol .mds descriptor
// (header, session blocks, 80-byte track blocks, extra blocks, file-name footer) for CD images.
using System.Buffers.Binary;
using System.Text;

namespace MDSSharp;

/// <summary>One track: its mode byte, stored sector size, pregap and start offset in the data file.</summary>
public sealed record MdsTrack(int Number, byte Mode, int SectorSize, int SubchannelBytes, int PregapSectors, long StartOffset);

public sealed class MdsDisc
{
    public required string MdsPath { get; init; }
    public bool IsDvdImage { get; init; }
    public required IReadOnlyList<string> DataFilePaths { get; init; }
    public int SessionCount { get; init; }
    public bool HasPregapInfo { get; init; }
    public required IReadOnlyList<MdsTrack> Tracks { get; init; }
    public bool NeedsSubchannelStrip => Tracks.Any(track => track.SubchannelBytes > 0);
    /// <summary>Version 1 descriptors carry neither encrypted nor compressed track data.</summary>
    public bool HasEncryptedTrackData { get; init; }
    public bool HasCompressedTrackData { get; init; }
    public bool IsMdxContainer { get; init; }
    public bool AllTracksDescribable => Tracks.All(track => MdsInputPreparer.CueType(track) is not null);
}

public static class MdsParser
{
    private static ReadOnlySpan<byte> Signature => "MEDIA DESCRIPTOR"u8;

    public static bool IsMdsFile(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> head = stackalloc byte[16];
            return stream.ReadAtLeast(head, 16, throwOnEndOfStream: false) == 16 && head.SequenceEqual(Signature);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static MdsDisc Parse(string path)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length < 0x58 || !data.AsSpan(0, 16).SequenceEqual(Signature))
            throw new InvalidDataException("The MEDIA DESCRIPTOR signature is missing.");
        if (data[0x10] != 1)
            throw new NotSupportedException($"MDS version {data[0x10]}.{data[0x11]} is not supported; only version 1 descriptors are read.");

        int medium = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(0x12));
        int sessions = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(0x14));
        int sessionOffset = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x50)));
        var tracks = new List<MdsTrack>();
        string? fileName = null;
        bool pregapInfo = false;
        for (int session = 0; session < sessions; session++)
        {
            var block = Slice(data, sessionOffset + session * 0x18, 0x18);
            int blockCount = block[0x0A];
            int trackOffset = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(block[0x14..]));
            for (int i = 0; i < blockCount; i++)
            {
                var entry = Slice(data, trackOffset + i * 0x50, 0x50);
                int point = entry[4];
                // Points above 99 (A0, A1, A2) describe the lead-in, not a track.
                if (point is 0 or > 99) continue;
                int extraOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry[0x0C..]);
                int pregap = extraOffset > 0 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(Slice(data, extraOffset, 8)) : 0;
                pregapInfo |= extraOffset > 0 && (point > 1 ? pregap != 0 : pregap is not (0 or 150));
                int footerOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(entry[0x34..]);
                if (footerOffset > 0 && fileName is null) fileName = ReadFileName(data, footerOffset);
                int sectorSize = BinaryPrimitives.ReadUInt16LittleEndian(entry[0x10..]);
                int subchannel = entry[1] != 0 ? 96 : 0;
                tracks.Add(new MdsTrack(point, entry[0], sectorSize - subchannel, subchannel,
                    point == 1 ? Math.Max(0, pregap - 150) : pregap,
                    (long)BinaryPrimitives.ReadUInt64LittleEndian(entry[0x28..])));
            }
        }
        if (tracks.Count == 0) throw new InvalidDataException("The descriptor lists no tracks.");
        tracks.Sort((a, b) => a.Number.CompareTo(b.Number));

        string full = Path.GetFullPath(path);
        string dataFile = string.IsNullOrEmpty(fileName) || fileName.StartsWith("*.", StringComparison.Ordinal)
            ? Path.ChangeExtension(full, string.IsNullOrEmpty(fileName) ? ".mdf" : fileName[1..])
            : Path.Combine(Path.GetDirectoryName(full) ?? ".", fileName);
        return new MdsDisc
        {
            MdsPath = full,
            IsDvdImage = medium >= 0x10,
            DataFilePaths = [dataFile],
            SessionCount = sessions,
            HasPregapInfo = pregapInfo,
            Tracks = tracks,
            IsMdxContainer = full.EndsWith(".mdx", StringComparison.OrdinalIgnoreCase),
        };
    }

    private static ReadOnlySpan<byte> Slice(byte[] data, int offset, int length) =>
        offset >= 0 && offset + length <= data.Length
            ? data.AsSpan(offset, length)
            : throw new InvalidDataException($"The descriptor is truncated at byte {offset}.");

    private static string ReadFileName(byte[] data, int footerOffset)
    {
        var footer = Slice(data, footerOffset, 16);
        int nameOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(footer);
        bool wide = BinaryPrimitives.ReadUInt32LittleEndian(footer[4..]) != 0;
        if (nameOffset <= 0 || nameOffset >= data.Length) return string.Empty;
        var rest = data.AsSpan(nameOffset);
        if (wide)
        {
            int end = 0;
            while (end + 1 < rest.Length && (rest[end] | rest[end + 1]) != 0) end += 2;
            return Encoding.Unicode.GetString(rest[..end]);
        }
        int zero = rest.IndexOf((byte)0);
        return Encoding.ASCII.GetString(zero < 0 ? rest : rest[..zero]);
    }
}
