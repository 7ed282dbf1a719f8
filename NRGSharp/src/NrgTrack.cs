namespace NRGSharp;

/// <summary>
/// A single NRG track mapped to its file and logical-sector ranges.
/// </summary>
public sealed class NrgTrack
{
  /// <summary>
  /// Construction validates ranges but not that PayloadOffset plus 2048 fits within SectorSize;
  /// ReadSector clips and zero-fills that case.
  /// </summary>
  internal NrgTrack (
    int number,
    int session,
    NrgTrackMode mode,
    int startSector,
    int sectorCount,
    int sectorSize,
    int bytesPerSector,
    int payloadOffset,
    long fileOffset,
    string? isrc)
  {
    ArgumentOutOfRangeException.ThrowIfLessThan (number, 1);
    ArgumentOutOfRangeException.ThrowIfLessThan (session, 1);
    ArgumentOutOfRangeException.ThrowIfNegative (startSector);
    // A zero-sector track is allowed here, but Contains then matches no LBA.
    ArgumentOutOfRangeException.ThrowIfNegative (sectorCount);
    // A zero size would leave ReadTrackSector reading nothing and make the stride multiply map
    // every sector to one offset.
    ArgumentOutOfRangeException.ThrowIfNegativeOrZero (sectorSize);
    ArgumentOutOfRangeException.ThrowIfNegativeOrZero (bytesPerSector);
    ArgumentOutOfRangeException.ThrowIfNegative (payloadOffset);
    ArgumentOutOfRangeException.ThrowIfNegative (fileOffset);

    Number = number;
    Session = session;
    Mode = mode;
    StartSector = startSector;
    SectorCount = sectorCount;
    SectorSize = sectorSize;
    BytesPerSector = bytesPerSector;
    PayloadOffset = payloadOffset;
    FileOffset = fileOffset;
    Isrc = isrc;
  }

  /// <summary>Gets the 1-based track number.</summary>
  public int Number { get; }

  /// <summary>Gets the 1-based session number.</summary>
  public int Session { get; internal set; }

  /// <summary>Gets the track mode.</summary>
  public NrgTrackMode Mode { get; }

  /// <summary>Gets the first logical sector covered by the track.</summary>
  public int StartSector { get; }

  /// <summary>Gets the number of logical sectors covered by the track.</summary>
  public int SectorCount { get; }

  /// <summary>Gets the complete physical track sector size in bytes.</summary>
  public int SectorSize { get; }

  /// <summary>Gets the stored stride between consecutive physical sectors.</summary>
  public int BytesPerSector { get; }

  /// <summary>Gets the offset of logical user data within the physical sector.</summary>
  public int PayloadOffset { get; }

  /// <summary>Gets the byte offset of the first stored sector.</summary>
  public long FileOffset { get; }

  /// <summary>Gets the ISRC, when present.</summary>
  public string? Isrc { get; }

  /// <summary>Gets the exclusive upper bound of <see cref="StartSector" /> and <see cref="SectorCount" />.</summary>
  public int EndSector => StartSector + SectorCount;

  /// <summary>Gets a value indicating whether the track contains PCM audio.</summary>
  public bool IsAudio => Mode is NrgTrackMode.Audio or NrgTrackMode.AudioAlt or
    NrgTrackMode.AudioSubchannel;

  /// <summary>Returns <see langword="true" /> when <paramref name="lba" /> belongs to the track.</summary>
  public bool Contains (int lba) => lba >= StartSector && lba < EndSector;
}

/// <summary>
/// The NRG/CUE track modes observed in Nero images.
/// </summary>
public enum NrgTrackMode : ushort
{
  /// <summary>2048-byte MODE1 data.</summary>
  Data = 0,

  /// <summary>Mode 2 Form 1 data.</summary>
  DataMode2Form1 = 2,

  /// <summary>Mode 2 Form 2 data.</summary>
  DataMode2Form2 = 3,

  /// <summary>Raw 2352-byte MODE1 data.</summary>
  RawData = 5,

  /// <summary>Raw 2352-byte Mode 2 data.</summary>
  RawMode2 = 6,

  /// <summary>Raw 2352-byte audio.</summary>
  Audio = 7,

  /// <summary>Alternate raw 2352-byte audio code used by some writers.</summary>
  AudioAlt = 8,

  /// <summary>Raw 2448-byte data with subchannel data.</summary>
  RawDataSubchannel = 15,

  /// <summary>Raw 2448-byte audio with subchannel data.</summary>
  AudioSubchannel = 16,

  /// <summary>Raw 2448-byte Mode 2 data with subchannel data.</summary>
  RawMode2Subchannel = 17,
}

/// <summary>
/// The NRG metadata dialect.
/// </summary>
public enum NrgVersion
{
  /// <summary>Nero's legacy 32-bit-offset dialect.</summary>
  V1,

  /// <summary>Nero's 64-bit-offset dialect.</summary>
  V2,
}
