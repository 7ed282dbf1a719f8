using BraraTec.Core;

namespace BraraTec.Storage;

/// <summary>Opens a raw <c>.iso</c> image — 2048-byte sectors, Mode 1 layout:
/// 3DO sector contents start at offset 0.</summary>
public sealed class IsoImage : IDiscSource
{
    private readonly Stream _stream;
    private readonly byte[] _sector = new byte[SectorBytes];

    /// <summary>The size of one Mode 1 sector, in bytes. 3DO product images
    /// are Mode 1 (2048-byte sectors): sector contents start at offset 0.</summary>
    public const int SectorBytes = 2048;

    public IsoImage(string path) : this(OpenFile(path), path) { }

    public IsoImage(Stream stream, string sourceName = "ISO stream")
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanSeek)
            throw new ArgumentException("The ISO stream must be seekable.", nameof(stream));
        _stream = stream;
        // The stream is disposed on this failure because the constructor owns it and the caller
        // never receives the instance.
        if (_stream.Length % SectorBytes != 0)
        {
            _stream.Dispose();
            throw new DiscImageException($"ISO image '{sourceName}' is not a whole number of {SectorBytes}-byte sectors.");
        }
        // A length above int.MaxValue sectors would overflow this cast.
        SectorCount = (int)(_stream.Length / SectorBytes);
    }

    public int SectorCount { get; }
    public int SectorSize => SectorBytes;

    public void ReadSector(int lba, Span<byte> destination)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(lba);
        if (lba >= SectorCount)
            throw new DiscImageException($"Sector {lba} is outside the image ({SectorCount} sectors).");
        // Cast to long before multiplying so offsets past 2 GiB do not overflow int.
        _stream.Position = (long)lba * SectorBytes;
        // A short read near the end is tolerated: only the bytes read are copied and the rest of
        // destination is left untouched.
        int count = _stream.ReadAtLeast(_sector, SectorBytes, throwOnEndOfStream: false);
        // Copies into a destination shorter than a sector by truncating; a longer destination
        // keeps its bytes past 2048.
        _sector.AsSpan(0, Math.Min(count, destination.Length)).CopyTo(destination);
    }

    public void Dispose() => _stream.Dispose();

    private static FileStream OpenFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return File.OpenRead(path);
    }
}
