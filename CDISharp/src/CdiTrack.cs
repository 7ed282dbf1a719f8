namespace CDISharp;

/// <summary>
/// Describes one CDI track and the user data a caller can read from its sectors.
/// </summary>
public sealed class CdiTrack
{
    internal CdiTrack(
        int number,
        int session,
        CdiTrackMode mode,
        CdiReadMode readMode,
        int startSector,
        int sectorCount,
        int sectorSize,
        int bytesPerSector,
        int payloadOffset,
        long fileOffset,
        int sourceStartSector,
        int pregapSectors,
        string? title,
        string? isrc,
        int control)
    {
        // Number and session are 1-based, and a zero or negative value means the descriptor was
        // misparsed.
        ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(session, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(startSector);
        // A count of zero is allowed; such a track has an empty range, so Contains never matches
        // it.
        ArgumentOutOfRangeException.ThrowIfNegative(sectorCount);
        // Both sizes must be positive because ReadTrackSector multiplies by the stride and reads
        // exactly SectorSize bytes.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sectorSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bytesPerSector);
        ArgumentOutOfRangeException.ThrowIfNegative(payloadOffset);
        // FileOffset must not be negative because ReadTrackSector adds it to the sector offset to
        // get a file position.
        ArgumentOutOfRangeException.ThrowIfNegative(fileOffset);
        ArgumentOutOfRangeException.ThrowIfNegative(sourceStartSector);
        // The pregap is clamped to 0 or more before it gets here, so a negative pregap in the
        // descriptor never reaches this check.
        ArgumentOutOfRangeException.ThrowIfNegative(pregapSectors);

        Number = number;
        Session = session;
        Mode = mode;
        ReadMode = readMode;
        StartSector = startSector;
        SectorCount = sectorCount;
        SectorSize = sectorSize;
        BytesPerSector = bytesPerSector;
        PayloadOffset = payloadOffset;
        FileOffset = fileOffset;
        SourceStartSector = sourceStartSector;
        PregapSectors = pregapSectors;
        Title = title;
        Isrc = isrc;
        Control = control;
    }

    /// <summary>Gets the 1-based track number.</summary>
    public int Number { get; }

    /// <summary>Gets the 1-based session number.</summary>
    public int Session { get; }

    /// <summary>Gets the track mode recorded in the CDI descriptor.</summary>
    public CdiTrackMode Mode { get; }

    /// <summary>Gets the sector read mode recorded in the CDI descriptor.</summary>
    public CdiReadMode ReadMode { get; }

    /// <summary>Gets the first logical 2048-byte Mode 1 or Mode 2 Form 1 sector of this track.</summary>
    public int StartSector { get; }

    /// <summary>Gets the number of logical sectors in this track.</summary>
    public int SectorCount { get; }

    /// <summary>Gets the raw sector size stored in the CDI image.</summary>
    public int SectorSize { get; }

    /// <summary>Gets the size of one image sector, including any stored subchannel data.</summary>
    public int BytesPerSector { get; }

    /// <summary>Gets the offset of the Mode 1/Mode 2 Form 1 user data within <see cref="SectorSize"/>.</summary>
    public int PayloadOffset { get; }

    /// <summary>Gets the byte offset of this track's first sector within the .cdi file.</summary>
    public long FileOffset { get; }

    /// <summary>Gets the track start recorded in the descriptor, adjusted for the lead-in.</summary>
    public int SourceStartSector { get; }

    /// <summary>Gets the length of the track's first index as recorded in the descriptor, or zero.</summary>
    public int PregapSectors { get; }

    /// <summary>Gets the track title from CD-Text field 10, when the descriptor stores one.</summary>
    public string? Title { get; }

    /// <summary>Gets the 12-character ISRC field from the descriptor, when the image stores one.</summary>
    public string? Isrc { get; }

    /// <summary>Gets the raw control flags from the descriptor.</summary>
    public int Control { get; }

    /// <summary>Gets the exclusive ending sector.</summary>
    public int EndSector => StartSector + SectorCount;

    /// <summary>Gets whether this is an audio track with no CD-ROM Mode 1 or Mode 2 Form 1 user data.</summary>
    public bool IsAudio => Mode == CdiTrackMode.Audio;

    /// <summary>
    /// Returns whether a 2048-byte image sector belongs to this track.
    /// </summary>
    /// <param name="lba">The image sector number to test.</param>
    public bool Contains(int lba) => lba >= StartSector && lba < EndSector;
}
