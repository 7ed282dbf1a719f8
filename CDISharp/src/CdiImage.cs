/*
 * Reads a disc image whose track table sits in a length-prefixed descriptor at the end of the
 * file, and returns sectors from the data area in front of it. Open hands the stream to the
 * constructor. The constructor reads the descriptor from the file's tail and walks it session by
 * session into RawTrack records. It then lays those tracks end to end over the data area to fix
 * each one's file offset and 0-based start sector, and groups them into sessions. ReadTrackSector
 * maps a sector number to its track and reads the stored bytes, while ReadSector calls it through
 * a shared scratch buffer and returns only the 2048-byte payload. HasSignature repeats the tail
 * checks without building tracks, so a file can be probed cheaply.
 */
using System.Buffers.Binary;
using System.Text;

namespace CDISharp;

/// <summary>
/// Reads sessions, tracks, and user data from a DiscJuggler Compact Disc Image (.cdi). The format keeps a
/// single length-prefixed descriptor at the very end of the file that lists every session, track, index, and
/// mode.
/// </summary>
public sealed class CdiImage : IDisposable
{
    /// <summary>
    /// The size, in bytes, of a Mode 1 or XA Mode 2 Form 1 data sector's useful payload.
    /// </summary>
    public const int UserDataSectorSize = 2048;

    /// <summary>
    /// The size, in bytes, of a raw 2352-byte CD sector.
    /// </summary>
    public const int RawSectorSize = 2352;

    /// <summary>
    /// The number of sectors in the standard CD lead-in. Track start values stored in the descriptor
    /// count from this offset, so it is subtracted to get a 0-based position within the track data area.
    /// </summary>
    public const int LeadInSectors = 150;

    /// <summary>
    /// Upper bounds on counts read from the descriptor; session and track counts are single bytes,
    /// so these checks narrow the 0-255 range to 1-99.
    /// </summary>
    private const int MaxSessions = 99;
    private const int MaxTracks = 99;
    /// <summary>
    /// Length of the fixed block that opens each session in the descriptor; byte 1 of the block
    /// holds the session's track count.
    /// </summary>
    private const int SessionBlockSize = 15;
    /// <summary>
    /// Caps the descriptor allocation, so a corrupt trailing length cannot make ReadDescriptor or
    /// HasSignature allocate more than 4 MiB.
    /// </summary>
    private const int MaxDescriptorBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Size of the scratch buffer that ReadSector reads into; it exceeds the widest SectorSize
    /// ResolveLayout returns (2352), which is all ReadTrackSector copies.
    /// </summary>
    private const int MaxSectorBytes = 2449;
    /// <summary>
    /// Limits the CD-Text loop in ParseTrack, where each block holds 18 length-prefixed items.
    /// </summary>
    private const int MaxCdTextBlocks = 4096;

    private readonly FileStream _stream;
    private readonly CdiTrack[] _tracks;
    private readonly CdiSession[] _sessions;
    /// <summary>
    /// Reused by every ReadSector call, like the stream position, so calls on one instance must not
    /// overlap.
    /// </summary>
    private readonly byte[] _sector = new byte[MaxSectorBytes];
    private bool _disposed;

    private CdiImage(FileStream stream, string path)
    {
        _stream = stream;
        var length = stream.Length;
        // The descriptor must be read first, because its length tells BuildTracks how many bytes
        // in front of it form the data area; the stored length also counts the four trailing
        // length bytes.
        var descriptor = ReadDescriptor(stream, length, path);
        var rawTracks = ParseDescriptor(descriptor, path);
        _tracks = BuildTracks(rawTracks, length - descriptor.Length, path);
        _sessions = BuildSessions(_tracks);
        // BuildTracks assigns start sectors back to back from 0, so this sum, audio tracks
        // included, is also the exclusive end of the last track, which FindTrack uses as its
        // bound.
        TotalSectorCount = _tracks.Sum(track => track.SectorCount);
    }

    /// <summary>
    /// Gets the parsed tracks in disc order.
    /// </summary>
    public IReadOnlyList<CdiTrack> Tracks => _tracks;

    /// <summary>
    /// Gets the parsed sessions in disc order.
    /// </summary>
    public IReadOnlyList<CdiSession> Sessions => _sessions;

    /// <summary>
    /// Gets the total number of 2048-byte logical data sectors across all tracks.
    /// </summary>
    public int TotalSectorCount { get; }

    /// <summary>
    /// Opens and parses a .cdi image's descriptor.
    /// </summary>
    /// <param name="path">The .cdi file to open.</param>
    public static CdiImage Open(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Shared read access lets other readers open the same file at the same time.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

        // The constructor parses eagerly and throws InvalidDataException on a bad descriptor; on
        // that path no CdiImage exists to own the stream, so it is disposed here, while on success
        // the instance owns it.
        try
        {
            return new CdiImage(stream, path);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns whether a file has a plausible CDI descriptor signature: the last four bytes hold a
    /// descriptor length that fits within the file, the descriptor's first and third bytes are plausible
    /// counts, and a session block follows the first byte. This is a cheap format sniff, not a full parse.
    /// </summary>
    /// <param name="path">The file to inspect.</param>
    public static bool HasSignature(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var length = stream.Length;
            // Files under 20 bytes are rejected before any seek.
            if (length < 20)
            {
                return false;
            }

            Span<byte> tail = stackalloc byte[4];
            stream.Position = length - 4;
            stream.ReadExactly(tail);

            var descriptorLength = BinaryPrimitives.ReadInt32LittleEndian(tail);
            // Same length checks as ReadDescriptor, but failing with false instead of an
            // exception.
            if (descriptorLength <= 0 || descriptorLength > length || descriptorLength > MaxDescriptorBytes)
            {
                return false;
            }

            var descriptor = new byte[descriptorLength];
            stream.Position = length - descriptorLength;
            stream.ReadExactly(descriptor);

            // Only the session count, the first session's track count at byte 2 (byte 1 of the
            // first session block) and that block's byte pattern are checked; no track is parsed,
            // so a file that passes can still fail in Open.
            return descriptor.Length >= 16
                && descriptor[0] is > 0 and <= MaxSessions
                && descriptor[2] is > 0 and <= MaxTracks
                && LooksLikeSessionBlock(descriptor.AsSpan(1, SessionBlockSize));
        }
        catch (IOException)
        {
            // ReadExactly reports a short read with EndOfStreamException, which is an IOException,
            // so a truncated file also yields false; other exception types still propagate.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the 2048-byte logical data sector containing an absolute image LBA. Audio tracks are
    /// rejected, and raw tracks return their user-data payload, zero-padded when it is shorter.
    /// </summary>
    /// <param name="lba">The absolute image LBA containing the requested data.</param>
    /// <param name="destination">The buffer to fill with exactly 2048 bytes of user data.</param>
    /// <exception cref="InvalidOperationException"><paramref name="lba"/> is in an audio track and has no 2048-byte user-data payload.</exception>
    public void ReadSector(int lba, Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The track is looked up here to reject audio and to learn PayloadOffset; ReadTrackSector
        // looks it up again to locate the stored bytes.
        var track = FindTrack(lba);
        if (track.IsAudio)
        {
            throw new InvalidOperationException($"Sector {lba} belongs to an audio track and has no {UserDataSectorSize}-byte user data.");
        }
        if (destination.Length < UserDataSectorSize)
        {
            throw new ArgumentException($"Destination must hold at least {UserDataSectorSize} bytes.", nameof(destination));
        }

        var bytesRead = ReadTrackSector(lba, _sector);
        // This is the payload length after the offset, capped at 2048. Raw Mode 2 reads 2352 bytes
        // with the payload at 24, giving min(2048, 2328) = 2048; 2336-byte Mode 2 at offset 8 also
        // leaves 2328; cooked Mode 1 gives exactly 2048 at offset 0.
        var available = Math.Min(UserDataSectorSize, bytesRead - track.PayloadOffset);
        // Negative only when the stored sector is shorter than PayloadOffset.
        if (available < 0)
        {
            throw new InvalidDataException($"CDI track {track.Number} at LBA {lba} is too short for user data.");
        }

        _sector.AsSpan(track.PayloadOffset, available).CopyTo(destination);
        // Bytes past a short payload are cleared so the caller does not see leftover buffer
        // contents.
        if (available < UserDataSectorSize)
        {
            destination[available..UserDataSectorSize].Clear();
        }
    }

    /// <summary>
    /// Reads the entire raw sector stored for an absolute image LBA, including modes CDI stores without
    /// a data payload, such as audio and raw P/Q/W tracks.
    /// </summary>
    /// <param name="lba">The absolute image LBA to read.</param>
    /// <param name="destination">A buffer at least as large as the track's stored sector width.</param>
    public int ReadTrackSector(int lba, Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var track = FindTrack(lba);
        // Only SectorSize bytes are copied, not BytesPerSector, so subchannel bytes stored after
        // each sector are skipped.
        if (destination.Length < track.SectorSize)
        {
            throw new ArgumentException($"Destination must hold {track.SectorSize} bytes for track {track.Number}.", nameof(destination));
        }

        // Sectors are spaced by BytesPerSector, which includes subchannel data. For example, a
        // RawPq track starting at sector 1000 stores 2368 bytes per sector, so sector 1005 lies 5
        // × 2368 = 11,840 bytes past FileOffset. The long cast keeps the product from overflowing
        // int on large tracks.
        var sourceSector = (long)(lba - track.StartSector) * track.BytesPerSector;
        var offset = track.FileOffset + sourceSector;
        // Rejects a stored sector that would run past the end of the file.
        if (offset < 0 || offset + track.SectorSize > _stream.Length)
        {
            throw new InvalidDataException($"Sector {lba} is outside CDI track {track.Number}.");
        }

        // Seeking and reading share the single stream position, another reason calls on one
        // instance must not overlap.
        _stream.Position = offset;
        var output = destination[..track.SectorSize];
        _stream.ReadExactly(output);
        // Returns SectorSize whatever the destination's length, which tells ReadSector how much of
        // its buffer was filled.
        return track.SectorSize;
    }

    /// <summary>
    /// Closes the underlying stream.
    /// </summary>
    public void Dispose()
    {
        // Repeated calls do nothing; later reads throw ObjectDisposedException through the
        // _disposed checks.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _stream.Dispose();
    }

    private static byte[] ReadDescriptor(FileStream stream, long fileLength, string path)
    {
        // A file shorter than the 4-byte length field cannot hold a descriptor.
        if (fileLength < 4)
        {
            throw new InvalidDataException($"CDI image '{path}' is too small to contain a descriptor.");
        }

        Span<byte> lengthBytes = stackalloc byte[4];
        stream.Position = fileLength - 4;
        stream.ReadExactly(lengthBytes);

        // The last four bytes hold the descriptor length, little-endian and counting themselves,
        // so the descriptor is the final length bytes of the file.
        var length = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
        // Rejecting length > fileLength rules out a seek before the start of the file, and the 4
        // MiB cap bounds the allocation.
        if (length <= 0 || length > fileLength || length > MaxDescriptorBytes)
        {
            throw new InvalidDataException($"CDI image '{path}' has an invalid descriptor length of {length} bytes.");
        }

        var descriptor = new byte[length];
        stream.Position = fileLength - length;
        stream.ReadExactly(descriptor);
        return descriptor;
    }

    private static List<RawTrack> ParseDescriptor(byte[] descriptor, string path)
    {
        // 16 bytes is the session-count byte plus one 15-byte session block.
        if (descriptor.Length < 16)
        {
            throw new InvalidDataException($"CDI image '{path}' has a truncated descriptor.");
        }

        var sessionCount = descriptor[0];
        if (sessionCount is 0 or > MaxSessions)
        {
            throw new InvalidDataException($"CDI image '{path}' has an invalid session count of {sessionCount}.");
        }

        var tracks = new List<RawTrack>();
        // Byte 0 holds the session count, so session blocks start at 1.
        var position = 1;
        // Counts only sessions that yield tracks, so session numbers stay 1-based and without gaps
        // even when blocks are skipped.
        var sessionNumber = 0;

        for (var session = 0; session < sessionCount; session++)
        {
            // A full block must be present before matching, so a descriptor that ends early throws
            // rather than stopping quietly.
            Require(descriptor, position, SessionBlockSize, "session header");
            // When the bytes at the expected position do not match the session pattern, the parser
            // scans forward one byte at a time for the next match; if none remains, parsing ends
            // with the tracks read so far.
            if (!LooksLikeSessionBlock(descriptor.AsSpan(position, SessionBlockSize))
                && !TryFindNextSession(descriptor, ref position))
            {
                break;
            }

            // A zero track count ends parsing and ignores any later sessions.
            var trackCount = descriptor[position + 1];
            if (trackCount == 0)
            {
                break;
            }
            if (trackCount > MaxTracks)
            {
                throw new InvalidDataException($"CDI image '{path}' declares {trackCount} tracks in one session; the maximum is {MaxTracks}.");
            }

            sessionNumber++;
            position += SessionBlockSize;
            for (var index = 0; index < trackCount; index++)
            {
                // Track numbers run on across sessions: the next number is one more than the count
                // already parsed, so a second session after three tracks starts at 4. ParseTrack
                // advances position past the whole record.
                var track = ParseTrack(descriptor, ref position, sessionNumber, tracks.Count + 1, path);
                tracks.Add(track);
            }
        }

        // Reached when the first session is empty or no session block is recognised.
        if (tracks.Count == 0)
        {
            throw new InvalidDataException($"CDI image '{path}' contains no tracks.");
        }

        return tracks;
    }

    /// <summary>
    /// Walks one variable-length track record and leaves position just past it. Each read follows a
    /// Require call, so truncation throws InvalidDataException naming the field rather than an
    /// index error; skipped spans are consumed only for their length.
    /// </summary>
    private static RawTrack ParseTrack(byte[] descriptor, ref int position, int sessionNumber, int trackNumber, string path)
    {
        Require(descriptor, position, 16, "track header");
        position += 16;
        Require(descriptor, position, 1, "track filename length");
        // The filename is prefixed with a single length byte and skipped.
        var fileNameLength = descriptor[position++];
        Require(descriptor, position, fileNameLength, "track filename");
        position += fileNameLength;
        Require(descriptor, position, 29, "track header");
        position += 29;
        Require(descriptor, position, 2, "track medium type");
        position += 2;
        Require(descriptor, position, 2, "track index count");
        // indexCount is a 16-bit count of 4-byte index lengths; only the first length is kept, as
        // the pregap.
        var indexCount = BinaryPrimitives.ReadUInt16LittleEndian(descriptor.AsSpan(position, 2));
        position += 2;
        if (indexCount > MaxTracks)
        {
            throw new InvalidDataException($"CDI track {trackNumber} has an invalid index count of {indexCount}.");
        }
        // indexCount is at most 99 here, so indexCount * 4 cannot overflow.
        Require(descriptor, position, indexCount * 4, "track index lengths");
        // With no indexes the pregap is 0; a negative stored value becomes 0 when the RawTrack is
        // built.
        var pregap = indexCount > 0 ? BinaryPrimitives.ReadInt32LittleEndian(descriptor.AsSpan(position, 4)) : 0;
        position += indexCount * 4;
        Require(descriptor, position, 4, "track CD-Text count");
        var cdTextCount = BinaryPrimitives.ReadUInt32LittleEndian(descriptor.AsSpan(position, 4));
        position += 4;
        if (cdTextCount > MaxCdTextBlocks)
        {
            throw new InvalidDataException($"CDI track {trackNumber} has an invalid CD-Text block count of {cdTextCount}.");
        }

        string? title = null;
        // Each CD-Text block holds 18 items, each a length byte followed by that many bytes; an
        // item of length 0 has no body.
        for (var block = 0u; block < cdTextCount; block++)
        {
            for (var item = 0; item < 18; item++)
            {
                Require(descriptor, position, 1, "track CD-Text length");
                var textLength = descriptor[position++];
                if (textLength == 0)
                {
                    continue;
                }
                Require(descriptor, position, textLength, "track CD-Text");
                // Item 10 is kept as the title, decoded as Latin-1; when several blocks carry it,
                // the last non-empty one wins.
                if (item == 10)
                {
                    title = Encoding.Latin1.GetString(descriptor, position, textLength);
                }
                position += textLength;
            }
        }

        Require(descriptor, position, 2, "track header");
        position += 2;
        Require(descriptor, position, 4, "track mode");
        // Track mode: 0 audio, 1 Mode 1, 2 Mode 2; it is mapped and checked after the whole record
        // is consumed.
        var modeValue = BinaryPrimitives.ReadUInt32LittleEndian(descriptor.AsSpan(position, 4));
        position += 4;
        Require(descriptor, position, 4, "track header");
        position += 4;
        Require(descriptor, position, 4, "track session");
        position += 4;
        Require(descriptor, position, 4, "track number");
        position += 4;
        Require(descriptor, position, 4, "track start");
        // start and length are unsigned sector counts; they are range-checked before the int casts
        // further down.
        var start = BinaryPrimitives.ReadUInt32LittleEndian(descriptor.AsSpan(position, 4));
        position += 4;
        Require(descriptor, position, 4, "track length");
        var length = BinaryPrimitives.ReadUInt32LittleEndian(descriptor.AsSpan(position, 4));
        position += 4;
        Require(descriptor, position, 16, "track header");
        position += 16;
        Require(descriptor, position, 4, "track read mode");
        // The read mode selects the stored sector layout and is mapped the same way as the track
        // mode.
        var readModeValue = BinaryPrimitives.ReadUInt32LittleEndian(descriptor.AsSpan(position, 4));
        position += 4;
        Require(descriptor, position, 4, "track control flags");
        var control = BinaryPrimitives.ReadUInt32LittleEndian(descriptor.AsSpan(position, 4));
        position += 4;
        Require(descriptor, position, 9, "track header");
        position += 9;
        Require(descriptor, position, 12, "track ISRC");
        // The ISRC is read up to its first NUL and trimmed; an empty result becomes null when the
        // track is built.
        var isrc = ReadFixedString(descriptor.AsSpan(position, 12));
        position += 12;
        Require(descriptor, position, 4, "track ISRC valid flag");
        position += 4;
        Require(descriptor, position, 87, "track header");
        position += 87;
        Require(descriptor, position, 1, "track session type");
        position += 1;
        Require(descriptor, position, 5, "track header");
        position += 5;
        Require(descriptor, position, 1, "track follow flag");
        position += 1;
        Require(descriptor, position, 2, "track header");
        position += 2;
        Require(descriptor, position, 4, "track end address");
        position += 4;

        // Unknown values throw here, after position has already moved past the record, and the
        // exception ends the whole parse.
        var mode = modeValue switch
        {
            0 => CdiTrackMode.Audio,
            1 => CdiTrackMode.Mode1,
            2 => CdiTrackMode.Mode2,
            _ => throw new InvalidDataException($"CDI track {trackNumber} in '{path}' has an unknown mode of {modeValue}."),
        };

        var readMode = readModeValue switch
        {
            0 => CdiReadMode.Mode1,
            1 => CdiReadMode.Mode2,
            2 => CdiReadMode.Raw,
            3 => CdiReadMode.RawPq,
            4 => CdiReadMode.RawPw,
            _ => throw new InvalidDataException($"CDI track {trackNumber} in '{path}' has an unknown read mode of {readModeValue}."),
        };

        // ResolveLayout also rejects mismatched mode pairs before the sizes are used.
        var (sectorSize, bytesPerSector, payloadOffset) = ResolveLayout(mode, readMode, trackNumber, path);
        // Checked before casting so a value above int.MaxValue cannot wrap to a negative number.
        if (start > int.MaxValue || length > int.MaxValue)
        {
            throw new InvalidDataException($"CDI track {trackNumber} in '{path}' is larger than 2 GiB.");
        }

        var storedStart = (int)start;
        var storedLength = (int)length;
        // Lead-in adjustment, worked through: start 0 with length 1000 keeps start 0 and trims the
        // length to 850; start 11,702 becomes 11,552; a start from 1 to 149 is clamped to 0. Only
        // the zero-start case changes the length that BuildTracks lays out.
        if (storedStart == 0)
        {
            // A zero-start track must be longer than the lead-in so its trimmed length stays
            // positive.
            if (storedLength <= LeadInSectors)
            {
                throw new InvalidDataException($"CDI track {trackNumber} in '{path}' is shorter than the {LeadInSectors}-sector lead-in.");
            }

            storedLength -= LeadInSectors;
        }
        else if (storedStart >= LeadInSectors)
        {
            storedStart -= LeadInSectors;
        }
        else
        {
            storedStart = 0;
        }

        return new RawTrack
        {
            Number = trackNumber,
            Session = sessionNumber,
            Mode = mode,
            ReadMode = readMode,
            SourceStartSector = storedStart,
            SectorCount = storedLength,
            SectorSize = sectorSize,
            BytesPerSector = bytesPerSector,
            PayloadOffset = payloadOffset,
            PregapSectors = Math.Max(0, pregap),
            Title = title,
            Isrc = isrc,
            Control = (int)control,
        };
    }

    /// <summary>
    /// Lays tracks end to end over the data area, giving each a file offset and a start sector. The
    /// data may begin with 150 lead-in sectors, sized with the first track's BytesPerSector; they
    /// are assumed present when the data area fits the lead-in plus every track. Example: tracks of
    /// 1000 and 500 sectors at 2352 bytes need 3,528,000 bytes, or 3,880,800 with the lead-in, and
    /// a data area of at least 3,880,800 bytes puts track 1 at offset 352,800.
    /// </summary>
    private static CdiTrack[] BuildTracks(List<RawTrack> rawTracks, long dataLength, string path)
    {
        if (dataLength < 0)
        {
            throw new InvalidDataException($"CDI image '{path}' has no data area.");
        }

        long requiredWithLeadIn = (long)LeadInSectors * rawTracks[0].BytesPerSector;
        long requiredWithoutLeadIn = 0;
        foreach (var raw in rawTracks)
        {
            var bytes = (long)raw.SectorCount * raw.BytesPerSector;
            requiredWithLeadIn += bytes;
            requiredWithoutLeadIn += bytes;
        }

        var leadInStored = dataLength >= requiredWithLeadIn;
        // Too short even without a lead-in, so the declared tracks cannot fit.
        if (!leadInStored && dataLength < requiredWithoutLeadIn)
        {
            throw new InvalidDataException($"CDI image '{path}' declares more track data than the file contains " +
                $"({requiredWithoutLeadIn:N0} bytes required, {dataLength:N0} available).");
        }

        var result = new CdiTrack[rawTracks.Count];
        long dataOffset = leadInStored ? (long)LeadInSectors * rawTracks[0].BytesPerSector : 0;
        // Start sectors are 0-based and contiguous across all tracks and sessions, independent of
        // SourceStartSector, so image sector numbers have no gaps.
        int startSector = 0;
        for (var index = 0; index < rawTracks.Count; index++)
        {
            var raw = rawTracks[index];
            var bytes = (long)raw.SectorCount * raw.BytesPerSector;
            // Checked per track so that the error names the track that runs past the data area.
            if (dataOffset + bytes > dataLength)
            {
                throw new InvalidDataException($"CDI track {raw.Number} in '{path}' extends past the image data area.");
            }

            result[index] = raw.ToTrack(startSector, dataOffset);
            dataOffset += bytes;
            startSector += raw.SectorCount;
        }

        return result;
    }

    /// <summary>
    /// Groups consecutive tracks that share a session number. Tracks 1-2 in session 1 and track 3
    /// in session 2 give sessions (1, 1, 2) and (2, 3, 1). ParseDescriptor emits tracks session by
    /// session with rising numbers, so each session forms one run.
    /// </summary>
    private static CdiSession[] BuildSessions(CdiTrack[] tracks)
    {
        var sessions = new List<CdiSession>();
        var index = 0;
        while (index < tracks.Length)
        {
            var session = tracks[index].Session;
            var first = tracks[index].Number;
            var count = 0;
            while (index < tracks.Length && tracks[index].Session == session)
            {
                count++;
                index++;
            }

            sessions.Add(new CdiSession(session, first, count));
        }

        return sessions.ToArray();
    }

    /// <summary>
    /// Checks that the read mode suits the track mode, then returns the bytes copied per sector,
    /// the stored stride and where the 2048-byte payload starts. Raw layouts copy 2352 bytes; RawPq
    /// and RawPw add 16 or 96 subchannel bytes to the stride only. The payload starts at 16 for raw
    /// Mode 1, 24 for raw Mode 2, 8 for 2336-byte Mode 2 and 0 for cooked Mode 1.
    /// </summary>
    private static (int SectorSize, int BytesPerSector, int PayloadOffset) ResolveLayout(
        CdiTrackMode mode, CdiReadMode readMode, int trackNumber, string path)
    {
        // Cooked layouts only fit their own track mode, and audio must be stored in one of the
        // three raw layouts.
        if (readMode == CdiReadMode.Mode1 && mode != CdiTrackMode.Mode1)
        {
            throw new InvalidDataException($"CDI track {trackNumber} in '{path}' uses cooked Mode 1 sectors for a {mode} track.");
        }
        if (readMode == CdiReadMode.Mode2 && mode != CdiTrackMode.Mode2)
        {
            throw new InvalidDataException($"CDI track {trackNumber} in '{path}' uses 2336-byte Mode 2 sectors for a {mode} track.");
        }
        if (mode == CdiTrackMode.Audio && readMode is not (CdiReadMode.Raw or CdiReadMode.RawPq or CdiReadMode.RawPw))
        {
            throw new InvalidDataException($"CDI audio track {trackNumber} in '{path}' uses a data read mode.");
        }

        return readMode switch
        {
            CdiReadMode.Mode1 => (UserDataSectorSize, UserDataSectorSize, 0),
            CdiReadMode.Mode2 => (2336, 2336, 8),
            CdiReadMode.Raw => (RawSectorSize, RawSectorSize,
                mode == CdiTrackMode.Audio ? 0 : mode == CdiTrackMode.Mode1 ? 16 : 24),
            CdiReadMode.RawPq => (RawSectorSize, RawSectorSize + 16,
                mode == CdiTrackMode.Audio ? 0 : mode == CdiTrackMode.Mode1 ? 16 : 24),
            CdiReadMode.RawPw => (RawSectorSize, RawSectorSize + 96,
                mode == CdiTrackMode.Audio ? 0 : mode == CdiTrackMode.Mode1 ? 16 : 24),
            _ => throw new InvalidDataException($"CDI track {trackNumber} in '{path}' has an unsupported layout."),
        };
    }

    /// <summary>
    /// Matches the fixed 15-byte session block: zeros everywhere except byte 1, the track count,
    /// which is not checked here; byte 9, which must be 1; and bytes 13 and 14, which must be 255.
    /// </summary>
    private static bool LooksLikeSessionBlock(ReadOnlySpan<byte> block)
    {
        if (block.Length < SessionBlockSize)
        {
            return false;
        }

        return block[0] == 0 && block[2] == 0 && block[3] == 0 && block[4] == 0 && block[5] == 0
            && block[6] == 0 && block[7] == 0 && block[8] == 0 && block[9] == 1 && block[10] == 0
            && block[11] == 0 && block[12] == 0 && block[13] == 255 && block[14] == 255;
    }

    /// <summary>
    /// Slides position forward one byte at a time until a matching block with a track count of at
    /// most 99 fits. On success position points at that block; on failure it stops where fewer than
    /// 15 bytes remain.
    /// </summary>
    private static bool TryFindNextSession(byte[] descriptor, ref int position)
    {
        while (position + SessionBlockSize <= descriptor.Length)
        {
            if (LooksLikeSessionBlock(descriptor.AsSpan(position, SessionBlockSize)) && descriptor[position + 1] <= MaxTracks)
            {
                return true;
            }
            position++;
        }

        return false;
    }

    private static void Require(byte[] descriptor, int position, int count, string field)
    {
        // Written as position > Length - count so that adding a large count to position cannot
        // overflow int.
        if (count < 0 || position < 0 || position > descriptor.Length - count)
        {
            throw new InvalidDataException($"CDI descriptor is truncated while reading {field}.");
        }
    }

    private static string ReadFixedString(ReadOnlySpan<byte> bytes)
    {
        // Stops at the first NUL, or uses the whole span when there is none, then trims
        // surrounding whitespace; a leading NUL gives an empty string.
        var terminator = bytes.IndexOf((byte)0);
        if (terminator < 0)
        {
            terminator = bytes.Length;
        }

        return terminator == 0 ? string.Empty : Encoding.ASCII.GetString(bytes[..terminator]).Trim();
    }

    private CdiTrack FindTrack(int lba)
    {
        // Valid sectors run from 0 to TotalSectorCount - 1 because BuildTracks packs tracks from
        // 0; anything outside that range gets ArgumentOutOfRangeException.
        if (lba < 0 || lba >= TotalSectorCount)
        {
            throw new ArgumentOutOfRangeException(nameof(lba), lba, $"Sector {lba} is outside the CDI image ({TotalSectorCount} sectors).");
        }

        // Linear scan in disc order; the first track whose half-open range holds the sector is
        // returned, so a zero-length track is never returned.
        foreach (var track in _tracks)
        {
            if (track.Contains(lba))
            {
                return track;
            }
        }

        throw new InvalidDataException($"Sector {lba} is not covered by any CDI track.");
    }

    /// <summary>
    /// A fully interpreted track before it has been assigned a sector offset within the data area.
    /// </summary>
    private sealed class RawTrack
    {
        public required int Number { get; init; }

        public required int Session { get; init; }

        public required CdiTrackMode Mode { get; init; }

        public required CdiReadMode ReadMode { get; init; }

        /// <summary>
        /// Lead-in-adjusted start from the descriptor; it is passed on to the track but not used to
        /// locate data, which BuildTracks places by layout.
        /// </summary>
        public required int SourceStartSector { get; init; }

        public required int SectorCount { get; init; }

        public required int SectorSize { get; init; }

        public required int BytesPerSector { get; init; }

        public required int PayloadOffset { get; init; }

        public required int PregapSectors { get; init; }

        public required string? Title { get; init; }

        public required string? Isrc { get; init; }

        public required int Control { get; init; }

        /// <summary>
        /// Adds the start sector and file offset computed by BuildTracks and passes an empty ISRC
        /// on as null; the CdiTrack constructor then checks every count, size and offset again.
        /// </summary>
        public CdiTrack ToTrack(int startSector, long fileOffset) =>
            new(
                number: Number,
                session: Session,
                mode: Mode,
                readMode: ReadMode,
                startSector: startSector,
                sectorCount: SectorCount,
                sectorSize: SectorSize,
                bytesPerSector: BytesPerSector,
                payloadOffset: PayloadOffset,
                fileOffset: fileOffset,
                sourceStartSector: SourceStartSector,
                pregapSectors: PregapSectors,
                title: Title,
                isrc: string.IsNullOrEmpty(Isrc) ? null : Isrc,
                control: Control);
    }
}
