/*
 * Opens an NRG disc image read-only, parses the metadata chunks that the footer locates, and maps
 * each track to a range of logical sectors and file bytes. The constructor finds the footer, reads
 * the whole metadata block into memory, and walks its chunks. It builds tracks from DAO entries,
 * or from TAO entries when there are none, then numbers sessions from the SINF counts. After that,
 * ReadTrackSector and ReadSector turn an LBA into a file offset through FindTrack and read from
 * the one FileStream, which stays open until Dispose.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Text;

namespace NRGSharp;

/// <summary>
/// A Nero Burning ROM NRG optical-disc image.
/// </summary>
/// <remarks>
/// NRG is a two-way container: the payload chunks start at file offset 0 and the
/// descriptive metadata is located by the final NERO or NER5 footer. Data tracks
/// are exposed as 2048-byte logical CD-ROM sectors and are therefore functionally
/// identical to the corresponding ISO image for the covered LBA range.
/// </remarks>
public sealed partial class NrgImage : IDisposable
{
  /// <summary>The ISO 9660 logical sector size returned by <see cref="ReadSector" />.</summary>
  public const int UserDataSectorSize = 2048;

  /// <summary>The raw CD-ROM sector size.</summary>
  public const int RawSectorSize = 2352;

  private const uint NeroFooter = 0x4E45524F; // NERO
  private const uint Ner5Footer = 0x4E455235; // NER5
  private const uint DaoV1Chunk = 0x44414F49; // DAOI
  private const uint DaoV2Chunk = 0x44414F58; // DAOX
  private const uint TaoV0Chunk = 0x54494E46; // TINF
  private const uint TaoV1Chunk = 0x45544E46; // ETNF
  private const uint TaoV2Chunk = 0x45544E32; // ETN2
  private const uint SessionChunk = 0x53494E46; // SINF
  private const uint CueV1Chunk = 0x43554553; // CUES
  private const uint CueV2Chunk = 0x43554558; // CUEX
  private const uint CdTextChunk = 0x43445458; // CDTX
  private const uint MediaTypeChunk = 0x4D545950; // MTYP
  private const uint DiscInfoChunk = 0x44494E46; // DINF
  private const uint TocChunk = 0x544F4354; // TOCT
  private const uint RelocationChunk = 0x52454C4F; // RELO
  private const uint EndChunk = 0x454E4421; // END!

  /// <summary>
  /// Caps how much metadata the constructor will allocate and read in one buffer, so a corrupt
  /// footer offset cannot force a huge allocation.
  /// </summary>
  private const int MaxMetadataBytes = 16 * 1024 * 1024;
  private const int MaxTracks = 99;
  /// <summary>
  /// Equals the largest stride ResolveLayout accepts (2449). Only SectorSize bytes, at most 2352,
  /// are ever read into the buffer.
  /// </summary>
  private const int MaxSectorBytes = RawSectorSize + 97;
  /// <summary>
  /// Scratch buffer reused by every ReadSector call to hold the physical sector before the user
  /// data is copied out.
  /// </summary>
  private readonly byte[] _sector = new byte[MaxSectorBytes];
  private readonly FileStream _stream;
  private readonly NrgTrack[] _tracks;
  private bool _disposed;

  private NrgImage (FileStream stream, string path)
  {
    _stream = stream;
    // Besides the version, the footer gives where the metadata starts and how many bytes the
    // footer itself takes at the end of the file.
    if (!TryReadFooter (stream, out NrgVersion version, out long firstChunkOffset, out int footerLength))
      throw new InvalidDataException ($"NRG image '{path}' has no NERO or NER5 footer.");

    Version = version;
    FirstChunkOffset = firstChunkOffset;
    // Metadata runs from the first chunk up to the footer. For example, a 1,000,000-byte file with
    // a 12-byte footer and chunks at 999,000 gives 988 bytes.
    var metadataLength = stream.Length - footerLength - firstChunkOffset;
    if (metadataLength <= 0 || metadataLength > MaxMetadataBytes)
      throw new InvalidDataException ($"NRG image '{path}' has an invalid metadata length of {metadataLength} bytes.");

    var metadata = new byte[metadataLength];
    stream.Position = firstChunkOffset;
    stream.ReadExactly (metadata);

    // firstChunkOffset is also passed as the end of the payload area, so every track must lie
    // wholly before the metadata.
    _tracks = ParseMetadata (metadata, firstChunkOffset, path, out var sessionTrackCounts);
    // Tracks are created with session 1 and get their final session numbers here, before any
    // sector is read.
    AssignSessions (_tracks, sessionTrackCounts);
    // Tracks are laid out back to back from LBA 0, so the sum of their sector counts is the
    // exclusive upper LBA.
    TotalSectorCount = _tracks.Sum (track => track.SectorCount);
  }

  /// <summary>Gets the NRG metadata version.</summary>
  public NrgVersion Version { get; }

  /// <summary>Gets the byte offset of the first metadata chunk.</summary>
  public long FirstChunkOffset { get; }

  /// <summary>Gets all tracks, ordered by their first logical sector.</summary>
  public IReadOnlyList<NrgTrack> Tracks => _tracks;

  /// <summary>Gets the total number of logical sectors covered by all tracks.</summary>
  public int TotalSectorCount { get; }

  /// <summary>Opens an NRG image read-only.</summary>
  public static NrgImage Open (string path)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace (path);

    var stream = new FileStream (path, FileMode.Open, FileAccess.Read, FileShare.Read);
    try
    {
      return new NrgImage (stream, path);
    }
    catch
    {
      stream.Dispose();
      throw;
    }
  }

  /// <summary>
  /// Reads one ISO-compatible 2048-byte logical sector from a data track.
  /// </summary>
  public void ReadSector (int lba, Span<byte> destination)
  {
    ObjectDisposedException.ThrowIf (_disposed, this);

    var track = FindTrack (lba);
    if (track.IsAudio)
      throw new InvalidOperationException ($"Sector {lba} belongs to an audio track and has no 2048-byte user data.");
    if (destination.Length < UserDataSectorSize)
      throw new ArgumentException ($"Destination must hold at least {UserDataSectorSize} bytes.", nameof (destination));

    // Reads into the shared buffer rather than the destination, because the physical sector can be
    // up to 2352 bytes while the caller only has to provide 2048.
    ReadTrackSector (lba, _sector);
    // User data is whatever follows PayloadOffset, capped at 2048. For example, a 2336-byte Mode 2
    // layout gives min(2048, 2336 - 8) = 2048 bytes, starting at byte 8.
    var copyable = Math.Min (UserDataSectorSize, track.SectorSize - track.PayloadOffset);
    if (copyable < 0)
      throw new InvalidDataException ($"NRG track {track.Number} at LBA {lba} is too short for user data.");

    _sector.AsSpan (track.PayloadOffset, copyable).CopyTo (destination);
    // Any bytes the physical sector cannot supply are zeroed, so the caller always gets a full
    // 2048 bytes.
    if (copyable < UserDataSectorSize)
      destination[copyable..UserDataSectorSize].Clear();
  }

  /// <summary>
  /// Reads the complete physical NRG sector for <paramref name="lba" />.
  /// </summary>
  public int ReadTrackSector (int lba, Span<byte> destination)
  {
    ObjectDisposedException.ThrowIf (_disposed, this);

    var track = FindTrack (lba);
    if (destination.Length < track.SectorSize)
      throw new ArgumentException ($"Destination must hold {track.SectorSize} bytes for track {track.Number}.", nameof (destination));

    // Sectors are spaced by the stored stride, BytesPerSector, while only SectorSize bytes are
    // read. With a 2448-byte subchannel stride, LBA start + 3 is read at FileOffset + 7344 as 2352
    // bytes, and the trailing subchannel bytes are skipped.
    var offset = track.FileOffset + ((long)(lba - track.StartSector) * track.BytesPerSector);
    if (offset < 0 || offset + track.SectorSize > _stream.Length)
      throw new InvalidDataException ($"Sector {lba} is outside NRG track {track.Number}.");

    _stream.Position = offset;
    var output = destination[..track.SectorSize];
    _stream.ReadExactly (output);
    // Returns the byte count written, which is the track's SectorSize and not the destination
    // length. The stream position is left just after the sector.
    return track.SectorSize;
  }

  /// <summary>Closes the underlying image file.</summary>
  public void Dispose()
  {
    // Repeated calls do nothing, and later reads throw ObjectDisposedException through the
    // _disposed flag.
    if (_disposed)
      return;

    _disposed = true;
    _stream.Dispose();
  }

  private static NrgTrack[] ParseMetadata (
    byte[] metadata,
    long dataEnd,
    string path,
    out IReadOnlyList<int> sessionTrackCounts)
  {
    var daoTracks = new List<RawTrack>();
    var taoTracks = new List<RawTrack>();
    var sessions = new List<int>();
    var offset = 0;

    // Each chunk has an 8-byte big-endian header (ID, then payload length). The walk ends at the
    // END! chunk or when fewer than 8 bytes remain. Chunk IDs without a case here are skipped by
    // their length.
    while (offset + 8 <= metadata.Length)
    {
      var chunkId = BinaryPrimitives.ReadUInt32BigEndian (metadata.AsSpan (offset, 4));
      var rawLength = BinaryPrimitives.ReadUInt32BigEndian (metadata.AsSpan (offset + 4, 4));
      offset += 8;
      // Lengths above int.MaxValue are rejected before the cast, so the truncation check below
      // compares non-negative values.
      if (rawLength > int.MaxValue)
        throw new InvalidDataException ($"NRG chunk at offset {offset - 8} is too large.");

      var length = (int)rawLength;
      if (length > metadata.Length - offset)
        throw new InvalidDataException ($"NRG chunk at offset {offset - 8} is truncated.");

      var payload = metadata.AsSpan (offset, length);
      switch (chunkId)
      {
        case DaoV1Chunk:
        case DaoV2Chunk:
          ParseDao (payload, chunkId == DaoV2Chunk, dataEnd, path, daoTracks);
          break;
        case TaoV0Chunk:
        case TaoV1Chunk:
        case TaoV2Chunk:
          ParseTao (payload, chunkId, dataEnd, path, taoTracks);
          break;
        case SessionChunk:
          if (length != 4)
            throw new InvalidDataException ("NRG SINF chunk has an invalid length.");

          // Each SINF chunk adds one session's track count in file order. The checked cast throws
          // if the count exceeds int.MaxValue, so counts are never negative.
          sessions.Add (checked((int)BinaryPrimitives.ReadUInt32BigEndian (payload)));
          break;
      }

      offset += length;
      if (chunkId == EndChunk)
        break;
    }

    // When both kinds are present, DAO entries win and TAO entries are dropped. Tracks from
    // several chunks of the same kind accumulate in one list.
    var rawTracks = daoTracks.Count > 0 ? daoTracks : taoTracks;
    if (rawTracks.Count == 0)
      throw new InvalidDataException ($"NRG image '{path}' contains no DAO or TAO tracks.");
    if (rawTracks.Count > MaxTracks)
      throw new InvalidDataException ($"NRG image '{path}' contains more than {MaxTracks} tracks.");

    sessionTrackCounts = sessions;
    var tracks = new NrgTrack[rawTracks.Count];
    var startSector = 0;
    // Start sectors are cumulative. Tracks of 100 and 50 sectors start at LBA 0 and 100, giving
    // 150 sectors in all.
    for (var index = 0; index < rawTracks.Count; index++)
    {
      var raw = rawTracks[index];
      tracks[index] = raw.ToTrack (startSector);
      startSector += raw.SectorCount;
    }

    return tracks;
  }

  private static void ParseDao (
    ReadOnlySpan<byte> payload,
    bool version2,
    long dataEnd,
    string path,
    List<RawTrack> tracks)
  {
    // A 22-byte header precedes the entries. Version 2 widens the three offset fields from 32 to
    // 64 bits, giving 42-byte entries instead of 30. For example, a 82-byte version 1 payload
    // holds (82 - 22) / 30 = 2 entries.
    var entryLength = version2 ? 42 : 30;
    if (payload.Length < 22 + entryLength)
      throw new InvalidDataException ("NRG DAO chunk is truncated.");

    var entriesSpan = payload.Length - 22;
    if (entriesSpan % entryLength != 0)
      throw new InvalidDataException ("NRG DAO chunk length is not a whole number of track entries.");

    var count = entriesSpan / entryLength;
    for (var index = 0; index < count; index++)
    {
      var entry = payload.Slice (22 + (index * entryLength), entryLength);
      var isrc = ReadFixedString (entry[..12]);
      var sectorSize = BinaryPrimitives.ReadUInt16BigEndian (entry[12..14]);
      // The mode field is read little-endian, unlike the other big-endian fields in the entry.
      var rawMode = BinaryPrimitives.ReadUInt16LittleEndian (entry[14..16]);
      var mode = NormalizeMode (rawMode, sectorSize, index + 1, path);
      // sectorSize here is the stored stride, and it decides both the normalized mode and the
      // layout read back later.
      var layout = ResolveLayout (mode, sectorSize, index + 1, path);

      ulong firstSector;
      ulong fileOffset;
      ulong endOffset;
      if (version2)
      {
        firstSector = BinaryPrimitives.ReadUInt64BigEndian (entry[18..26]);
        fileOffset = BinaryPrimitives.ReadUInt64BigEndian (entry[26..34]);
        endOffset = BinaryPrimitives.ReadUInt64BigEndian (entry[34..42]);
      }
      else
      {
        firstSector = BinaryPrimitives.ReadUInt32BigEndian (entry[18..22]);
        fileOffset = BinaryPrimitives.ReadUInt32BigEndian (entry[22..26]);
        endOffset = BinaryPrimitives.ReadUInt32BigEndian (entry[26..30]);
      }

      // Requires firstSector ≤ endOffset and fileOffset ≤ endOffset, with endOffset inside the
      // data area. The unsigned comparisons keep a large 64-bit value from wrapping.
      if (endOffset > (ulong)dataEnd || firstSector > endOffset || fileOffset > endOffset)
        throw new InvalidDataException ($"NRG track {index + 1} in '{path}' points outside the image data area.");

      // Data starts at fileOffset when it lies in [firstSector, endOffset), otherwise at
      // firstSector. With firstSector 0, fileOffset 4096 and endOffset 8192 at a 2048 stride, the
      // track has 2 sectors starting at byte 4096.
      var usableOffset = fileOffset >= firstSector && fileOffset < endOffset ? fileOffset : firstSector;
      var byteCount = endOffset - usableOffset;
      // Zero-length tracks are rejected here, and since sectorSize already passed ResolveLayout it is
      // never zero in this division.
      if (byteCount == 0 || byteCount % (ulong)sectorSize != 0)
        throw new InvalidDataException ($"NRG track {index + 1} in '{path}' does not contain whole {sectorSize}-byte sectors.");

      var sectorCount = byteCount / (ulong)sectorSize;
      // Both limits are checked before the casts to int and long in the new RawTrack.
      if (sectorCount > int.MaxValue || usableOffset > long.MaxValue)
        throw new InvalidDataException ($"NRG track {index + 1} in '{path}' is larger than 2 GiB.");

      // Track numbers continue across DAO chunks because they come from the running list count.
      tracks.Add (new RawTrack
      {
        Number = tracks.Count + 1,
        Mode = mode,
        SectorCount = (int)sectorCount,
        SectorSize = layout.SectorSize,
        BytesPerSector = sectorSize,
        PayloadOffset = layout.PayloadOffset,
        FileOffset = (long)usableOffset,
        Isrc = isrc,
      });
    }
  }

  private static void ParseTao (
    ReadOnlySpan<byte> payload,
    uint chunkId,
    long dataEnd,
    string path,
    List<RawTrack> tracks)
  {
    // Entries are 12 bytes for TINF, 20 for ETNF and 28 for ETN2. Only the leading offset, length
    // and mode fields are read, and the rest of each entry is ignored.
    var entryLength = chunkId == TaoV1Chunk ? 20 : chunkId == TaoV0Chunk ? 12 : 28;
    if (payload.Length % entryLength != 0)
      throw new InvalidDataException ("NRG TAO chunk length is not a whole number of track entries.");

    var count = payload.Length / entryLength;
    for (var index = 0; index < count; index++)
    {
      var entry = payload.Slice (index * entryLength, entryLength);
      ulong offset;
      ulong length;
      uint rawMode;
      if (chunkId == TaoV2Chunk)
      {
        offset = BinaryPrimitives.ReadUInt64BigEndian (entry[..8]);
        length = BinaryPrimitives.ReadUInt64BigEndian (entry[8..16]);
        rawMode = BinaryPrimitives.ReadUInt32BigEndian (entry[16..20]);
      }
      else
      {
        offset = BinaryPrimitives.ReadUInt32BigEndian (entry[..4]);
        length = BinaryPrimitives.ReadUInt32BigEndian (entry[4..8]);
        rawMode = BinaryPrimitives.ReadUInt32BigEndian (entry[8..12]);
      }

      // The mode is stored in 32 bits but must fit the 16-bit enum before NormalizeMode sees it.
      if (rawMode > ushort.MaxValue)
        throw new InvalidDataException ($"NRG track {index + 1} in '{path}' has an invalid mode.");

      // TAO entries carry no sector size, so the raw-sector remapping in NormalizeMode never
      // applies, and the stride comes from the mode instead.
      var mode = NormalizeMode ((ushort)rawMode, null, index + 1, path);
      var sectorSize = ModeSectorSize (mode);
      var layout = ResolveLayout (mode, sectorSize, index + 1, path);
      // offset is checked first, so dataEnd - offset cannot go negative, and offset + length then
      // stays within the data area.
      if (offset > (ulong)dataEnd || length > (ulong)(dataEnd - (long)offset) || length % (ulong)sectorSize != 0)
        throw new InvalidDataException ($"NRG track {index + 1} in '{path}' points outside the image data area.");

      var sectorCount = length / (ulong)sectorSize;
      if (sectorCount > int.MaxValue || offset > long.MaxValue)
        throw new InvalidDataException ($"NRG track {index + 1} in '{path}' is larger than 2 GiB.");

      tracks.Add (new RawTrack
      {
        Number = tracks.Count + 1,
        Mode = mode,
        SectorCount = (int)sectorCount,
        SectorSize = layout.SectorSize,
        BytesPerSector = sectorSize,
        PayloadOffset = layout.PayloadOffset,
        FileOffset = (long)offset,
        Isrc = null,
      });
    }
  }

  private static NrgTrackMode NormalizeMode (ushort storedMode, int? sectorSize, int trackNumber, string path)
  {
    // Modes 0/2/3 stored with a 2352-byte sector layout denote raw sectors.
    if (sectorSize == RawSectorSize)
      storedMode = storedMode switch
      {
        0 => 5,
        2 => 6,
        3 => 6,
        _ => storedMode,
      };

    // Rejects any value with no NrgTrackMode member, such as 1, 4 or 9.
    if (!Enum.IsDefined (typeof (NrgTrackMode), storedMode))
      throw new InvalidDataException ($"NRG track {trackNumber} in '{path}' has an unknown mode of 0x{storedMode:X4}.");

    return (NrgTrackMode)storedMode;
  }

  /// <summary>
  /// Used only for TAO entries. It returns the stride that each mode implies, which ResolveLayout
  /// then validates.
  /// </summary>
  private static int ModeSectorSize (NrgTrackMode mode) => mode switch
  {
    NrgTrackMode.Data or NrgTrackMode.DataMode2Form1 => UserDataSectorSize,
    NrgTrackMode.DataMode2Form2 => 2336,
    NrgTrackMode.RawData or NrgTrackMode.RawMode2 or NrgTrackMode.Audio or NrgTrackMode.AudioAlt => RawSectorSize,
    NrgTrackMode.RawDataSubchannel or NrgTrackMode.AudioSubchannel or NrgTrackMode.RawMode2Subchannel => 2448,
    _ => RawSectorSize,
  };

  /// <summary>
  /// First accepts one of eight stride values, then chooses the physical sector size and the offset
  /// of user data from the mode. For example, Data with a 2352 stride gives (2352, 16),
  /// DataMode2Form1 with 2336 gives (2336, 8), and Audio with 2048 throws in RequireRawSector.
  /// </summary>
  private static (int SectorSize, int PayloadOffset) ResolveLayout (
    NrgTrackMode mode,
    int bytesPerSector,
    int trackNumber,
    string path) => bytesPerSector switch
  {
    UserDataSectorSize or 2324 or 2336 or RawSectorSize or 2353 or 2368 or 2448 or 2449 => true,
    _ => false,
  }
      ? mode switch
      {
        NrgTrackMode.Audio or NrgTrackMode.AudioAlt or NrgTrackMode.AudioSubchannel => RequireRawSector (bytesPerSector, trackNumber, path),
        NrgTrackMode.Data => bytesPerSector switch
        {
          UserDataSectorSize or 2324 or 2336 => (UserDataSectorSize, 0),
          _ => (RawSectorSize, 16),
        },
        NrgTrackMode.DataMode2Form1 or NrgTrackMode.DataMode2Form2 => bytesPerSector switch
        {
          UserDataSectorSize => (UserDataSectorSize, 0),
          2324 => (2324, 0),
          2336 => (2336, 8),
          _ => (RawSectorSize, 24),
        },
        NrgTrackMode.RawData or NrgTrackMode.RawDataSubchannel =>
          (RequireRawSector (bytesPerSector, trackNumber, path).SectorSize, 16),
        NrgTrackMode.RawMode2 or NrgTrackMode.RawMode2Subchannel =>
          (RequireRawSector (bytesPerSector, trackNumber, path).SectorSize, 24),
        _ => throw new InvalidDataException ($"NRG track {trackNumber} in '{path}' has an unsupported mode."),
      }
      : throw new InvalidDataException ($"NRG track {trackNumber} in '{path}' uses an unsupported sector size of {bytesPerSector} bytes.");

  private static (int SectorSize, int PayloadOffset) RequireRawSector (
    int bytesPerSector,
    int trackNumber,
    string path)
  {
    // Raw and audio modes need a stride of at least 2352 bytes. Any larger accepted stride still
    // reads a 2352-byte sector, and the extra bytes are skipped by the stride.
    if (bytesPerSector < RawSectorSize)
      throw new InvalidDataException ($"NRG track {trackNumber} in '{path}' stores a raw sector in only {bytesPerSector} bytes.");

    return (RawSectorSize, 0);
  }

  private static void AssignSessions (NrgTrack[] tracks, IReadOnlyList<int> sessionTrackCounts)
  {
    if (sessionTrackCounts.Count == 0)
    {
      for (var index = 0; index < tracks.Length; index++)
        tracks[index].Session = 1;

      return;
    }

    // Hands out tracks in order, by each session's count. With counts [2, 3] and six tracks,
    // tracks 1–2 get session 1, tracks 3–5 get session 2, and the leftover track 6 falls to the
    // last session, 2. Counts beyond the number of tracks are clipped.
    var trackIndex = 0;
    for (var session = 0; session < sessionTrackCounts.Count && trackIndex < tracks.Length; session++)
    {
      var count = Math.Min (sessionTrackCounts[session], tracks.Length - trackIndex);
      for (var offset = 0; offset < count; offset++)
        tracks[trackIndex + offset].Session = session + 1;

      trackIndex += count;
    }

    while (trackIndex < tracks.Length)
      tracks[trackIndex++].Session = sessionTrackCounts.Count;
  }

  private static bool IsKnownChunk (uint chunkId) => chunkId is TaoV0Chunk or TaoV1Chunk or TaoV2Chunk or
    DaoV1Chunk or DaoV2Chunk or CueV1Chunk or CueV2Chunk or SessionChunk or MediaTypeChunk or DiscInfoChunk or
    TocChunk or CdTextChunk or RelocationChunk or EndChunk;

  private static string ReadFixedString (ReadOnlySpan<byte> bytes)
  {
    // Reads up to the first NUL, or the whole field when there is none. The ASCII result is
    // trimmed, and an all-NUL field gives an empty string, which ToTrack turns into null.
    var end = bytes.IndexOf ((byte)0);
    if (end < 0)
      end = bytes.Length;

    return end == 0 ? string.Empty : Encoding.ASCII.GetString (bytes[..end]).Trim();
  }

  private NrgTrack FindTrack (int lba)
  {
    // Checks the range against the total first. Because tracks are contiguous from 0, the linear
    // scan returns the single track holding the LBA.
    if (lba < 0 || lba >= TotalSectorCount)
      throw new ArgumentOutOfRangeException (nameof (lba), lba, $"Sector {lba} is outside the NRG image ({TotalSectorCount} sectors).");

    foreach (var track in _tracks)
    {
      if (track.Contains (lba))
        return track;
    }

    throw new InvalidDataException ($"Sector {lba} is not covered by any NRG track.");
  }

  /// <summary>
  /// Holds one parsed entry until every track is known, so that ToTrack can give it its cumulative
  /// start sector.
  /// </summary>
  private sealed class RawTrack
  {
    public required int Number { get; init; }
    public required NrgTrackMode Mode { get; init; }
    public required int SectorCount { get; init; }
    public required int SectorSize { get; init; }
    public required int BytesPerSector { get; init; }
    public required int PayloadOffset { get; init; }
    public required long FileOffset { get; init; }
    public required string? Isrc { get; init; }

    /// <summary>
    /// Passes session 1, which AssignSessions then overwrites with the final session number.
    /// </summary>
    public NrgTrack ToTrack (int startSector) => new (
      Number,
      1,
      Mode,
      startSector,
      SectorCount,
      SectorSize,
      BytesPerSector,
      PayloadOffset,
      FileOffset,
      String.IsNullOrEmpty (Isrc) ? null : Isrc);
  }
}
