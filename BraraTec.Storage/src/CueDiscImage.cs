/*
 * Turns a parsed CUE table of contents into tracks laid end to end from LBA 0 and reads sectors
 * from the files those tracks name. Each read finds the owning track by a linear search, computes
 * a byte offset in that track's file, and reads through a stream opened on first use and cached by
 * file name, ignoring case, until Dispose closes them all. ReadSector builds on ReadTrackSector,
 * reading the full stored sector into a shared buffer and copying out up to 2048 bytes from the
 * track's payload offset.
 */
namespace BraraTec.Storage;

using CHDSharp.Encoder;
using CHDSharp.Encoder.Models;
using BraraTec.Core;

public sealed class CueDiscImage : ITrackedDiscSource, IDisposable
{
    private sealed record CueTrack(DiscTrack Track, CdTrack Info);

    private const int RawSectorSize = 2352;
    private const int Mode1PayloadOffset = 16;
    private const int Mode2PayloadOffset = 24;
    private const int TrackTypeMode1Raw = 1;
    private const int TrackTypeMode2 = 2;
    private const int TrackTypeMode2FormMix = 5;
    private const int TrackTypeMode2Raw = 6;
    private const int TrackTypeAudio = 7;

    private readonly IReadOnlyList<CueTrack> _tracks;
    private readonly Dictionary<string, Stream> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<string, Stream> _openFile;
    /// <summary>
    /// Shared by every ReadSector call, as are the cached stream positions, so calls on one
    /// instance must not overlap.
    /// </summary>
    private readonly byte[] _rawSector = new byte[RawSectorSize];
    private bool _disposed;

    private CueDiscImage(CdToc toc) : this(toc, File.OpenRead)
    {
    }

    /// <summary>
    /// OpenVirtual reaches this constructor with a caller-supplied opener, so the track files need
    /// not be on disk.
    /// </summary>
    private CueDiscImage(CdToc toc, Func<string, Stream> openFile)
    {
        ArgumentNullException.ThrowIfNull(openFile);
        _openFile = openFile;
        _tracks = BuildTracks(toc);
        if (_tracks.Count == 0)
        {
            throw new DiscImageException("CUE sheet has no usable tracks.");
        }
        if (!_tracks.Any(track => !track.Track.IsAudio))
        {
            throw new DiscImageException("CUE sheet has no data track.");
        }

        Tracks = _tracks.Select(track => track.Track).ToArray();
        TotalSectorCount = _tracks.Sum(track => track.Track.SectorCount);
    }

    public IReadOnlyList<DiscTrack> Tracks { get; }
    public int TotalSectorCount { get; }
    public int SectorCount => TotalSectorCount;
    public int SectorSize => 2048;

    public static CueDiscImage Open(string cuePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cuePath);
        try
        {
            return new CueDiscImage(CueParser.Parse(cuePath));
        }
        catch (Exception error) when (error is InvalidDataException or IOException)
        {
            throw new DiscImageException($"CUE sheet '{cuePath}' is invalid: {error.Message}", error);
        }
    }

    internal static CueDiscImage OpenVirtual(
        CdToc toc,
        Func<string, Stream> openFile,
        string sourceName)
    {
        ArgumentNullException.ThrowIfNull(toc);
        ArgumentNullException.ThrowIfNull(openFile);
        try
        {
            return new CueDiscImage(toc, openFile);
        }
        catch (Exception error) when (error is InvalidDataException or IOException)
        {
            throw new DiscImageException($"CUE sheet '{sourceName}' is invalid: {error.Message}", error);
        }
    }

    public void ReadSector(int lba, Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var selected = FindTrack(lba);
        var track = selected.Track;
        if (track.IsAudio)
        {
            throw new DiscImageException($"Sector {lba} belongs to an audio track and has no 2048-byte user data.");
        }

        // Reading into this 2352-byte buffer works only when the track's stored sector size is at
        // most 2352; ReadTrackSector throws otherwise.
        var read = ReadTrackSector(lba, _rawSector);
        var payloadOffset = track.PayloadOffset;
        // Example: a 2352-byte raw Mode 1 sector with payload offset 16 yields min(2048,
        // destination length, 2336) = 2048 bytes; a stored size smaller than the payload offset
        // gives a negative count and the error below.
        var count = Math.Min(2048, Math.Min(destination.Length, read - payloadOffset));
        if (count < 0)
        {
            throw new DiscImageException($"CUE track {track.Number} at LBA {lba} is too short.");
        }
        _rawSector.AsSpan(payloadOffset, count).CopyTo(destination);
    }

    public int ReadTrackSector(int lba, Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var selected = FindTrack(lba);
        var track = selected.Track;
        var sectorSize = track.SectorSize;
        if (destination.Length < sectorSize)
        {
            throw new ArgumentException($"Destination must hold {sectorSize} bytes for track {track.Number}.", nameof(destination));
        }

        var stream = GetStream(selected.Info.FileName);
        // Example: LBA 5 in a track starting at LBA 0 with 2352-byte sectors and 96 subchannel
        // bytes each lies at FileOffset + 5 × 2448 = FileOffset + 12240.
        var offset = selected.Info.FileOffset + (long)(lba - track.StartLba) * (sectorSize + selected.Info.SubSize);
        // The bound is the whole file length, not the track's frame count; FindTrack has already
        // limited lba to the track.
        if (offset < 0 || offset + sectorSize > stream.Length)
        {
            throw new DiscImageException($"Sector {lba} is outside CUE track {track.Number}.");
        }
        stream.Position = offset;
        var target = destination[..sectorSize];
        stream.ReadExactly(target);
        if (selected.Info.Swap)
        {
            // Big-endian (MOTOROLA) audio is byte-swapped in pairs to the little-endian samples readers expect.
            for (var index = 0; index + 1 < sectorSize; index += 2)
            {
                (target[index], target[index + 1]) = (target[index + 1], target[index]);
            }
        }
        return sectorSize;
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing; reads after disposal throw ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        foreach (var stream in _files.Values)
        {
            stream.Dispose();
        }
        _files.Clear();
    }

    private static List<CueTrack> BuildTracks(CdToc toc)
    {
        var tracks = new List<CueTrack>(toc.Tracks.Count);
        var startLba = 0;
        foreach (var track in toc.Tracks)
        {
            // Tracks with no frames, no file, a non-positive data size, or nothing but pregap are
            // dropped and do not advance startLba.
            if (track.Frames <= 0 || string.IsNullOrEmpty(track.FileName))
            {
                continue;
            }

            var sectorSize = track.TrackType == TrackTypeAudio ? RawSectorSize : track.DataSize;
            if (sectorSize <= 0)
            {
                continue;
            }

            // Example: Index00 0 and Index01 150 on a 1000-frame track give a 150-frame pregap, so
            // the track keeps 850 frames and its FileOffset moves past 150 stored sectors, 150 ×
            // (2352 + SubSize) bytes.
            var pregap = track.Index00 >= 0 && track.Index00 < track.Index01
                ? track.Index01 - track.Index00
                : 0;
            var frames = track.Frames - pregap;
            if (frames <= 0)
            {
                continue;
            }

            var info = track with
            {
                FileOffset = track.FileOffset + (long)pregap * (sectorSize + track.SubSize),
                Frames = frames
            };
            var disc = new DiscTrack(
                track.Number,
                track.TrackType == TrackTypeAudio ? DiscTrackKind.Audio : DiscTrackKind.Data,
                startLba,
                info.Frames,
                sectorSize,
                GetPayloadOffset(track));
            tracks.Add(new CueTrack(disc, info));
            // Tracks are packed back to back, so each one's StartLba is the sum of the kept frame
            // counts before it.
            startLba += info.Frames;
        }
        return tracks;
    }

    /// <summary>
    /// Raw Mode 1 skips the 16-byte sync and header and raw Mode 2 also skips the 8-byte subheader;
    /// the other two Mode 2 types get offset 8, and every other type, audio included, reads from
    /// offset 0.
    /// </summary>
    internal static int GetPayloadOffset(CdTrack info) => info.TrackType switch
    {
        TrackTypeMode1Raw => Mode1PayloadOffset,
        TrackTypeMode2Raw => Mode2PayloadOffset,
        TrackTypeMode2 or TrackTypeMode2FormMix => 8,
        _ => 0
    };

    private CueTrack FindTrack(int lba)
    {
        foreach (var item in _tracks)
        {
            var track = item.Track;
            if (track.Contains(lba))
            {
                return item;
            }
        }
        throw new DiscImageException($"Sector {lba} is outside the CUE image ({TotalSectorCount} sectors).");
    }

    private Stream GetStream(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new DiscImageException("CUE track has no source file.");
        }
        if (_files.TryGetValue(path, out var stream))
        {
            return stream;
        }
        // A stream is opened once per file name and kept for the life of the instance, so tracks
        // that share one file share one stream.
        stream = _openFile(path);
        _files[path] = stream;
        return stream;
    }
}
