/*
 * Reads a raw image of 2352-byte sectors as a single data track, returning either the 2048-byte
 * payload at a fixed offset or the whole raw sector. Both read paths go through one shared sector
 * buffer filled by seeking to startOffset plus lba times 2352, so the stream must be seekable and
 * reads on one instance must not overlap.
 */
namespace BraraTec.Storage;

using BraraTec.Core;

public sealed class BinImage : ITrackedDiscSource, IDisposable
{
    private const int RawSectorBytes = 2352;

    private readonly Stream _stream;
    private readonly long _startOffset;
    private readonly int _payloadOffset;

    public BinImage(string path, long startOffset = 0, int? sectorCount = null, int payloadOffset = 16)
        : this(OpenFile(path), path, startOffset, sectorCount, payloadOffset)
    {
    }

    public BinImage(
        Stream stream,
        string sourceName = "BIN stream",
        long startOffset = 0,
        int? sectorCount = null,
        int payloadOffset = 16)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanSeek)
        {
            throw new ArgumentException("The BIN stream must be seekable.", nameof(stream));
        }

        ArgumentOutOfRangeException.ThrowIfNegative(startOffset);
        // 16 suits Mode 1 sectors (12-byte sync plus 4-byte header); 24 also skips the 8-byte Mode
        // 2 subheader.
        if (payloadOffset is not (16 or 24))
        {
            throw new ArgumentOutOfRangeException(nameof(payloadOffset), payloadOffset, "Payload offset must be 16 or 24.");
        }

        _stream = stream;
        _startOffset = startOffset;
        _payloadOffset = payloadOffset;
        var available = _stream.Length - startOffset;
        // Example: 235200 bytes after the offset gives 100 sectors, while 235201 fails; an offset
        // past the end makes available negative and also fails.
        if (available < 0 || available % RawSectorBytes != 0)
        {
            // The stream is disposed before throwing, since no instance is returned to own it.
            _stream.Dispose();
            throw new DiscImageException($"BIN image '{sourceName}' does not contain whole 2352-byte sectors from offset {startOffset}.");
        }
        var rawSectors = (int)(available / RawSectorBytes);
        // A requested count can shrink the readable range but never extends it past the sectors
        // the stream holds.
        SectorCount = sectorCount is null ? rawSectors : Math.Min(sectorCount.Value, rawSectors);
        Tracks = [new DiscTrack(1, DiscTrackKind.Data, 0, SectorCount, RawSectorBytes, payloadOffset)];
    }

    public IReadOnlyList<DiscTrack> Tracks { get; }
    public int SectorCount { get; }
    public int TotalSectorCount => SectorCount;
    public int SectorSize => 2048;

    public void ReadSector(int lba, Span<byte> destination)
    {
        ReadRawSector(lba);
        // A shorter destination receives only the first bytes of the payload rather than causing
        // an error.
        var count = Math.Min(2048, destination.Length);
        _sector.AsSpan(_payloadOffset, count).CopyTo(destination);
    }

    public int ReadTrackSector(int lba, Span<byte> destination)
    {
        if (destination.Length < RawSectorBytes)
        {
            throw new ArgumentException($"Destination must hold {RawSectorBytes} bytes for the raw track.", nameof(destination));
        }

        ReadRawSector(lba);
        _sector.AsSpan(0, RawSectorBytes).CopyTo(destination);
        return RawSectorBytes;
    }

    public void Dispose() => _stream.Dispose();

    private readonly byte[] _sector = new byte[RawSectorBytes];

    private void ReadRawSector(int lba)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(lba);
        if (lba >= SectorCount)
        {
            throw new DiscImageException($"Sector {lba} is outside the image ({SectorCount} sectors).");
        }

        // Example: lba 10 with a zero start offset seeks to byte 23520; ReadSector then copies
        // from byte 23536 for payload offset 16.
        _stream.Position = _startOffset + (long)lba * RawSectorBytes;
        _stream.ReadExactly(_sector);
    }

    private static FileStream OpenFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return File.OpenRead(path);
    }
}
