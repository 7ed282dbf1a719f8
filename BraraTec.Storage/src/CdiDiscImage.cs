/*
 * Wraps a CDISharp image, copying its track table into DiscTrack records once at construction and
 * forwarding sector reads and disposal to it. Open rejects images with no data track, and
 * InvalidDataException from parsing and InvalidOperationException from ReadSector are turned into
 * DiscImageException.
 */
namespace BraraTec.Storage;

using BraraTec.Core;

public sealed class CdiDiscImage : ITrackedDiscSource, IDisposable
{
    private readonly CDISharp.CdiImage _image;
    private readonly DiscTrack[] _tracks;

    private CdiDiscImage(CDISharp.CdiImage image)
    {
        _image = image;
        _tracks = image.Tracks
            .Select(track => new DiscTrack(
                track.Number,
                track.IsAudio ? DiscTrackKind.Audio : DiscTrackKind.Data,
                track.StartSector,
                track.SectorCount,
                track.SectorSize,
                track.PayloadOffset))
            .ToArray();
    }

    public IReadOnlyList<DiscTrack> Tracks => _tracks;
    public int TotalSectorCount => _image.TotalSectorCount;
    public int SectorCount => _image.TotalSectorCount;
    /// <summary>
    /// The payload size is fixed at 2048 whatever each track's SectorSize is.
    /// </summary>
    public int SectorSize => 2048;

    public static CdiDiscImage Open(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            var image = CDISharp.CdiImage.Open(path);
            // All is true for an empty track list, so an image with no tracks is rejected here
            // too; the image is disposed first because no wrapper will own it.
            if (image.Tracks.All(track => track.IsAudio))
            {
                image.Dispose();
                throw new DiscImageException($"CDI image '{path}' has no data track.");
            }

            return new CdiDiscImage(image);
        }
        catch (InvalidDataException error)
        {
            throw new DiscImageException($"CDI image '{path}' is invalid: {error.Message}", error);
        }
    }

    public void ReadSector(int lba, Span<byte> destination)
    {
        try
        {
            _image.ReadSector(lba, destination);
        }
        catch (InvalidOperationException error)
        {
            throw new DiscImageException(error.Message, error);
        }
    }

    public int ReadTrackSector(int lba, Span<byte> destination) => _image.ReadTrackSector(lba, destination);
    public void Dispose() => _image.Dispose();
}
