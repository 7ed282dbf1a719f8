using System;
using System.IO;
using BraraTec.Core;

namespace BraraTec.Storage;

/// <summary>Raised when a disc image cannot be opened or its format cannot be recognized.</summary>
public sealed class DiscImageException : Exception
{
    public DiscImageException()
    {
    }

    public DiscImageException(string message)
        : base(message)
    {
    }

    public DiscImageException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>Identifying information read from a disc header; see <see cref="DiscImageFactory.TryProbe"/>.</summary>
public readonly record struct DiscProbeInfo(int SectorCount, string GameId);

/// <summary>Opens a 3DO CD-ROM disc image as the universal 2048-byte-sector <see cref="IDiscSource"/>.</summary>
public static class DiscImageFactory
{
    /// <summary>
    /// Opens a disc image, choosing the implementation by file extension and, when the extension
    /// is missing or unknown, by magic bytes. A physical optical drive is recognized by path.
    /// </summary>
    /// <param name="chdParentPath">
    /// A parent image for CHDs that depend on one. It is unused for ordinary CHDs.
    /// </param>
    /// <param name="prefetch">
    /// Wraps the opened source in a bounded sector prefetcher. CHD sources keep their own hunk
    /// read-ahead and are returned unwrapped.
    /// </param>
    public static IDiscSource Open(string path, string? chdParentPath = null,
        bool prefetch = false, int prefetchAhead = 32,
        int prefetchCapacity = 128,
        int chdReadAheadHunks = 4)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Drive paths are checked before GetFullPath and File.Exists, because a device path is not
        // a regular file.
        if (PhysicalDiscSource.IsOpticalDrivePath(path))
            return PhysicalDiscSource.Open(path);

        path = Path.GetFullPath(path);
        if (!File.Exists(path))
            throw new DiscImageException($"Disc image '{path}' does not exist.");

        // Only a missing or unrecognized extension falls through to header sniffing; a known
        // extension is trusted, apart from the checks inside OpenIso and OpenBin.
        IDiscSource source = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".cue" => CueDiscImage.Open(path),
            ".chd" => Chd.ChdDiscImage.Open(path, chdParentPath, chdReadAheadHunks),
            ".iso" => OpenIso(path),
            ".bin" => OpenBin(path),
            ".cdi" => CdiDiscImage.Open(path),
            ".nrg" => NrgDiscImage.Open(path),
            ".mds" or ".mdx" => MdsDiscImage.Open(path),
            ".ccd" => CcdDiscImage.Open(path),
            ".zip" or ".7z" => ArchiveDiscImage.Open(path),
            _ => OpenByHeader(path, chdParentPath, chdReadAheadHunks),
        };
        // CHD sources are never wrapped, since they already read ahead by hunk.
        if (!prefetch || source is Chd.ChdDiscImage) return source;
        // If the wrapper constructor throws, the already opened source is disposed so its file
        // handle is not leaked.
        try { return new PrefetchingDiscSource(source, prefetchAhead, prefetchCapacity); }
        catch { source.Dispose(); throw; }
    }

    /// <summary>
    /// Tries to read identifying information from a disc image without fully opening it.
    /// Only <c>.zip</c>/<c>.7z</c> archives are probed; all other formats
    /// return <see langword="false"/>.
    /// </summary>
    public static bool TryProbe(string path, out DiscProbeInfo info)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        path = Path.GetFullPath(path);
        if (!File.Exists(path))
            throw new DiscImageException($"Disc image '{path}' does not exist.");

        string extension = Path.GetExtension(path);
        if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".7z", StringComparison.OrdinalIgnoreCase))
        {
            // Only archives are probed; a failure inside Probe propagates, so true is returned
            // only when Probe completes.
            info = ArchiveDiscImage.Probe(path);
            return true;
        }
        info = default;
        return false;
    }

    /// <summary>
    /// Returns <see langword="true"/> when the stream opens with the 12-byte CD-ROM sync mark,
    /// distinguishing raw 2352-byte sectors from 2048-byte-sector ISO images.
    /// </summary>
    public static bool HasCdSyncHeader(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = File.OpenRead(path);
        Span<byte> header = stackalloc byte[16];
        // A file shorter than 16 bytes cannot hold a sync mark and counts as a plain image.
        if (stream.Read(header) < header.Length)
            return false;

        // The sync mark is 00, ten FF bytes, then 00, in the first 12 bytes of a raw sector.
        return header[0] == 0x00 && header[1] == 0xFF && header[2] == 0xFF && header[3] == 0xFF &&
               header[4] == 0xFF && header[5] == 0xFF && header[6] == 0xFF && header[7] == 0xFF &&
               header[8] == 0xFF && header[9] == 0xFF && header[10] == 0xFF && header[11] == 0x00;
    }

    private static IDiscSource OpenIso(string path)
    {
        long length = new FileInfo(path).Length;
        // Both checks are needed: a 2352-aligned length alone could still be a 2048-sector ISO,
        // since some lengths are multiples of both.
        if (length % 2352 == 0 && HasCdSyncHeader(path))
        {
            // A raw 2352-byte-sector dump reached through the .iso extension.
            int mode = ReadModeByte(path);
            // User data begins after 24 header bytes in a mode 2 sector and after 16 in mode 1.
            return new BinImage(path, 0, null, mode == 2 ? 24 : 16);
        }

        if (length % 2048 == 0)
            return new IsoImage(path);

        throw new DiscImageException(
            $"ISO file '{path}' is {length:N0} bytes, which is not a whole number of 2048-byte " +
            $"3DO sectors (remainder {length % 2048:N0}). It may be a raw " +
            "2352-byte-sector dump without a complete CD sync header, or an incomplete download.");
    }

    private static IDiscSource OpenBin(string path)
    {
        // NRG and CDI containers are checked first because they are sometimes named .bin and have
        // no raw sync header.
        if (NRGSharp.NrgImage.HasSignature(path))
            return NrgDiscImage.Open(path);
        if (CDISharp.CdiImage.HasSignature(path))
            return CdiDiscImage.Open(path);

        if (!HasCdSyncHeader(path))
        {
            // A .bin with no sync mark is treated as 2048-byte sectors only when its length
            // divides evenly.
            if (new FileInfo(path).Length % 2048 == 0)
                return new IsoImage(path);
            throw new DiscImageException($"BIN file '{path}' has neither a CD sync header nor 2048-byte sectors.");
        }

        int mode = ReadModeByte(path);
        return new BinImage(path, 0, null, mode == 2 ? 24 : 16);
    }

    private static IDiscSource OpenByHeader(string path, string? chdParentPath, int chdReadAheadHunks)
    {
        Span<byte> header = stackalloc byte[8];
        using (var stream = File.OpenRead(path))
        {
            int read = stream.Read(header);
            if (read < header.Length)
                throw new DiscImageException($"Disc image '{path}' is too small.");
        }

        // Headers are checked from most specific to least; the length-based ISO fallback must stay
        // last, since many files are 2048-aligned by chance.
        if (header.SequenceEqual("MComprHD"u8))
            return Chd.ChdDiscImage.Open(path, chdParentPath, chdReadAheadHunks);

        // Archive of a 3DO image (e.g. a .zip with no extension).
        if (header[..4].SequenceEqual("PK\u0003\u0004"u8) ||
            (header[0] == 0x37 && header[1] == 0x7A && header[2] == 0xBC && header[3] == 0xAF &&
             header[4] == 0x27 && header[5] == 0x1C))
        {
            return ArchiveDiscImage.Open(path);
        }

        if (NRGSharp.NrgImage.HasSignature(path))
            return NrgDiscImage.Open(path);
        if (CDISharp.CdiImage.HasSignature(path))
            return CdiDiscImage.Open(path);
        if (MDSSharp.MdsParser.IsMdsFile(path))
            return MdsDiscImage.Open(path);
        if (CCDSharp.CcdConverter.IsCcdFile(path))
            return CcdDiscImage.Open(path);

        if (HasCdSyncHeader(path))
            return OpenBin(path);

        if (new FileInfo(path).Length % 2048 == 0)
            return new IsoImage(path);

        throw new DiscImageException(
            $"Cannot determine the disc image format of '{path}'. " +
            "Supported formats are ISO, BIN, CUE, CHD, CDI, NRG, MDS/MDF, and CloneCD CCD/IMG.");
    }

    private static int ReadModeByte(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> header = stackalloc byte[16];
        // A header shorter than 16 bytes defaults to mode 1.
        if (stream.Read(header) < header.Length)
            return 1;

        // Byte 15 of a raw sector header holds the sector mode.
        return header[15] == 2 ? 2 : 1;
    }
}
