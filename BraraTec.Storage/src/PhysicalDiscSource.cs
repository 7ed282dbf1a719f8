/*
 * Opens an optical drive as a disc source: Open builds the device path, opens a read handle, reads
 * the track layout (a TOC on Windows, the block count on Linux) and refuses a disc without a data
 * track, closing the handle on any failure. ReadSector serves only 2048-byte data sectors, while
 * ReadTrackSector also returns raw audio sectors through DeviceIoControl on Windows and 0
 * elsewhere. Both find the track for a sector through FindTrack and fill data with positioned
 * reads. After Dispose, reads throw ObjectDisposedException.
 */
using System.Runtime.InteropServices;
using BraraTec.Core;
using Microsoft.Win32.SafeHandles;

namespace BraraTec.Storage;

/// <summary>
/// A disc in an optical drive. On Windows the track layout comes from IOCTL_CDROM_READ_TOC and
/// audio sectors from IOCTL_CDROM_RAW_READ; on Linux the drive (/dev/sr*) is read as one data
/// track of 2048-byte sectors.
/// </summary>
public sealed partial class PhysicalDiscSource : ITrackedDiscSource
{
    private const int SectorBytes = 2048;
    private const uint IoctlCdromReadToc = 0x00024000;
    private const uint IoctlCdromRawRead = 0x0002403E;
    private const int TocBytes = 804;
    /// <summary>
    /// The CDDA value of the RAW_READ_INFO track mode.
    /// </summary>
    private const int TrackModeCdda = 2;

    private readonly SafeFileHandle _handle;
    /// <summary>
    /// Used only in error messages.
    /// </summary>
    private readonly string _path;
    private bool _disposed;

    private PhysicalDiscSource(SafeFileHandle handle, string path, IReadOnlyList<DiscTrack> tracks)
    {
        _handle = handle;
        _path = path;
        Tracks = tracks;
        // The total is taken from the last track's EndLba, so tracks must be in disc order; an
        // empty list gives 0.
        TotalSectorCount = tracks.Count == 0 ? 0 : tracks[^1].EndLba;
        SectorCount = TotalSectorCount;
    }

    public IReadOnlyList<DiscTrack> Tracks { get; }
    public int TotalSectorCount { get; }
    public int SectorCount { get; }
    public int SectorSize => SectorBytes;

    /// <summary>True for a drive letter of a CD-ROM drive on Windows, or /dev/sr*, /dev/cdrom on Linux.</summary>
    public static bool IsOpticalDrivePath(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            var letter = DriveLetter(path);
            // A path that is not a bare drive letter yields null and is rejected before DriveInfo
            // is built.
            return letter is not null && new DriveInfo(letter).DriveType == DriveType.CDRom;
        }

        // On Linux the check is by name only; any other system always gets false.
        return OperatingSystem.IsLinux()
            && (path.StartsWith("/dev/sr", StringComparison.Ordinal) || path is "/dev/cdrom" or "/dev/dvd");
    }

    public static IReadOnlyList<string> GetOpticalDriveNames()
    {
        if (OperatingSystem.IsWindows())
            return DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.CDRom).Select(drive => drive.Name).ToArray();
        // Sorting is ordinal, so /dev/sr10 comes before /dev/sr2; other systems, or a Linux
        // without /dev, get an empty list.
        return OperatingSystem.IsLinux() && Directory.Exists("/dev")
            ? Directory.GetFiles("/dev", "sr*").Order(StringComparer.Ordinal).ToArray()
            : [];
    }

    public static IDiscSource Open(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // On Windows "D:", "D:\" and "\\.\D:" all become "\\.\D:"; for any other path DriveLetter
        // gives null and only the prefix is left.
        string device = OperatingSystem.IsWindows() ? $@"\\.\{DriveLetter(path)?.TrimEnd('\\')}" : path;
        SafeFileHandle handle;
        // FileShare.ReadWrite lets other programs keep the drive open; only IO and access errors
        // are wrapped as DiscImageException.
        try { handle = File.OpenHandle(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new DiscImageException($"Optical drive '{path}' could not be opened: {error.Message}", error);
        }

        try
        {
            var tracks = OperatingSystem.IsWindows() ? ReadWindowsTracks(handle) : ReadLinuxTracks(device);
            // A disc of only audio tracks is refused, since ReadSector could serve nothing from
            // it.
            if (!tracks.Any(track => !track.IsAudio))
                throw new DiscImageException($"The disc in '{path}' has no data track.");
            return new PhysicalDiscSource(handle, path, tracks);
        }
        catch
        {
            // No source owns the handle yet, so it is closed here on every failure, including the
            // no-data-track case, before rethrowing.
            handle.Dispose();
            throw;
        }
    }

    public void ReadSector(int lba, Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Sectors outside every track or inside an audio track are refused; data sits at lba ×
        // 2048 bytes from the start of the device, so LBA 16 starts at byte 32,768.
        var track = ((ITrackedDiscSource)this).FindTrack(lba);
        if (track is null || track.IsAudio)
            throw new DiscImageException($"Sector {lba} of '{_path}' is not a data sector.");
        // Only the first 2048 bytes of destination are filled; a shorter span throws from the
        // slice.
        ReadExactly((long)lba * SectorBytes, destination[..SectorBytes]);
    }

    public int ReadTrackSector(int lba, Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var track = ((ITrackedDiscSource)this).FindTrack(lba);
        // Unlike ReadSector, a sector outside every track or a buffer too small for the track's
        // sectors returns 0 instead of throwing.
        if (track is null || destination.Length < track.SectorSize)
            return 0;
        if (!track.IsAudio)
        {
            ReadExactly((long)lba * SectorBytes, destination[..SectorBytes]);
            return SectorBytes;
        }

        // Audio sectors can only be read with the Windows raw-read IOCTL; elsewhere 0 reports no
        // data.
        if (!OperatingSystem.IsWindows())
            return 0;
        // RAW_READ_INFO: the disk offset is given in 2048-byte units, then a sector count and the mode.
        Span<byte> info = stackalloc byte[16];
        // The offset stays lba × 2048 even for 2352-byte audio sectors, so LBA 100 gives 204,800.
        BitConverter.TryWriteBytes(info, (long)lba * SectorBytes);
        BitConverter.TryWriteBytes(info[8..], 1);
        BitConverter.TryWriteBytes(info[12..], TrackModeCdda);
        if (!DeviceIoControl(_handle, IoctlCdromRawRead, info, info.Length, destination, track.SectorSize, out int returned, 0))
            throw new IOException($"Reading audio sector {lba} from '{_path}' failed (error {Marshal.GetLastPInvokeError()}).");
        // The byte count the driver reports is passed back unchanged.
        return returned;
    }

    public void Dispose()
    {
        // Repeated calls do nothing; the flag is set before the handle is released.
        if (_disposed) return;
        _disposed = true;
        _handle.Dispose();
    }

    private void ReadExactly(long offset, Span<byte> destination)
    {
        // RandomAccess.Read may return fewer bytes than asked, so the span and offset advance
        // until the span is full; a zero read means the end of the device and throws instead of
        // looping forever.
        while (!destination.IsEmpty)
        {
            int read = RandomAccess.Read(_handle, destination, offset);
            if (read <= 0)
                throw new IOException($"The drive '{_path}' returned no data at byte {offset}.");
            destination = destination[read..];
            offset += read;
        }
    }

    private static string? DriveLetter(string path)
    {
        // "\\.\D:" loses its prefix and trailing slashes are trimmed; only a letter plus colon is
        // accepted and comes back as "D:\", so "D:\games" gives null.
        var trimmed = path.StartsWith(@"\\.\", StringComparison.Ordinal) ? path[4..] : path;
        trimmed = trimmed.TrimEnd('\\', '/');
        return trimmed.Length == 2 && char.IsAsciiLetter(trimmed[0]) && trimmed[1] == ':' ? trimmed + "\\" : null;
    }

    private static IReadOnlyList<DiscTrack> ReadWindowsTracks(SafeFileHandle handle)
    {
        var toc = new byte[TocBytes];
        if (!DeviceIoControl(handle, IoctlCdromReadToc, [], 0, toc, toc.Length, out int returned, 0))
            throw new DiscImageException($"The drive's table of contents could not be read (error {Marshal.GetLastPInvokeError()}).");
        // Only the bytes the driver reported are parsed, not the whole buffer.
        return PhysicalDiscToc.ParseWindowsToc(toc.AsSpan(0, returned));
    }

    private static IReadOnlyList<DiscTrack> ReadLinuxTracks(string device)
    {
        // The block layer reports the size in 512-byte units.
        var name = Path.GetFileName(new FileInfo(device).ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? device);
        // The device is resolved through symlinks first, so a /dev/cdrom link to /dev/sr0 reads
        // /sys/class/block/sr0/size.
        var sizeFile = $"/sys/class/block/{name}/size";
        // A missing size file, unparsable text or a size of 0 or less is treated as no disc in the
        // drive.
        if (!File.Exists(sizeFile) || !long.TryParse(File.ReadAllText(sizeFile).Trim(), out long blocks) || blocks <= 0)
            throw new DiscImageException($"The drive '{device}' holds no readable disc.");
        // Four 512-byte blocks make one 2048-byte sector, so 1,300,000 blocks give 325,000
        // sectors; checked throws if the count overflows int.
        return [new DiscTrack(1, DiscTrackKind.Data, 0, checked((int)(blocks * 512 / SectorBytes)), SectorBytes, 0)];
    }

    /// <summary>
    /// Called only behind OperatingSystem.IsWindows checks; SetLastError lets
    /// Marshal.GetLastPInvokeError report why a call failed.
    /// </summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeviceIoControl(SafeFileHandle device, uint code, ReadOnlySpan<byte> input, int inputLength,
        Span<byte> output, int outputLength, out int returned, nint overlapped);
}
