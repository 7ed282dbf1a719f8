/*
 * Opens or probes a single CD/DVD image stored inside a ZIP or 7z archive. `ArchiveFileSystem`
 * indexes the archive's file entries by normalized name, picks one CUE sheet or one ISO/BIN entry,
 * and either decompresses whole entries into cached byte arrays for a full disc source or streams
 * only enough bytes to rebuild the first two 2048-byte logical sectors for a probe. `Open` hands
 * ownership of that `ArchiveFileSystem` to the returned wrapper, so the decompressed data lives
 * until the disc source is disposed. `Probe` disposes it before returning. Out-of-memory and
 * library failures are turned into `DiscImageException` messages that suggest extracting the
 * image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CHDSharp.Encoder.Models;
using BraraTec.Core;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace BraraTec.Storage;

/// <summary>Reads an entire supported CUE/BIN or ISO image from a ZIP or 7z archive.</summary>
/// <remarks>
/// Archive entries are not random-access source streams, so each selected entry is
/// extracted into memory once.
/// </remarks>
public static partial class ArchiveDiscImage
{
    private sealed partial class ArchiveFileSystem : IDisposable
    {
        /// <summary>
        /// Per-entry size ceiling, checked against the declared size and while reading. It stays
        /// below int.MaxValue, so any accepted entry fits in one byte array.
        /// </summary>
        private const long MaxEntryBytes = 1500000000;
        /// <summary>
        /// 16 MiB (16,777,216 bytes) cap on a CUE sheet, checked before it is decompressed and
        /// decoded as text.
        /// </summary>
        private const int MaxCueSheetBytes = 16 * 1024 * 1024;
        private readonly string _archivePath;
        private IArchive? _archive;
        /// <summary>
        /// Normalized entry name to file entry, case-insensitive, with directories and blank names
        /// left out. When two keys normalize to the same name, the later entry replaces the earlier
        /// one.
        /// </summary>
        private readonly Dictionary<string, IArchiveEntry> _entries =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Decompressed bytes per entry name. Every CUE track that refers to the same BIN reuses
        /// one array instead of decompressing it again.
        /// </summary>
        private readonly Dictionary<string, byte[]> _cache =
            new(StringComparer.OrdinalIgnoreCase);

        internal ArchiveFileSystem(string archivePath)
        {
            _archivePath = archivePath;
            IArchive openedArchive;
            // Only failures from opening the archive are wrapped here. OutOfMemoryException passes
            // through to the caller's memory-specific handler.
            try { openedArchive = ArchiveFactory.Open(archivePath); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                throw new DiscImageException(
                    $"Archive '{archivePath}' could not be opened: {ex.Message}", ex);
            }

            // From here the opened archive must be disposed on any failure, because `_archive` is
            // assigned only after the type check and directory scan succeed, and `Dispose` would
            // not see it otherwise.
            try
            {
                var archiveType = openedArchive.Type;
                // The factory can recognize other archive formats, but only ZIP and 7z are
                // accepted.
                if (archiveType != ArchiveType.Zip && archiveType != ArchiveType.SevenZip)
                {
                    throw new DiscImageException(
                        $"Archive '{archivePath}' is {archiveType}; only ZIP and 7z are supported.");
                }

                foreach (var entry in openedArchive.Entries)
                {
                    if (entry.IsDirectory) continue;
                    // Lookups use the normalized form, so "\\Disc\\game.cue" and "Disc/game.cue"
                    // resolve to the same key.
                    var key = NormalizeEntry(entry.Key);
                    if (key.Length > 0) _entries[key] = entry;
                }

                _archive = openedArchive;
            }
            catch (DiscImageException)
            {
                openedArchive.Dispose();
                throw;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                openedArchive.Dispose();
                throw new DiscImageException(
                    $"Archive '{archivePath}' has an unreadable directory: {ex.Message} " +
                    "The file may be corrupt or use an unsupported ZIP/7z variant; extract it and open the image directly.",
                    ex);
            }
        }

        internal IDiscSource OpenDisc()
        {
            var selected = SelectDiscEntries();
            // `SelectDiscEntries` returns exactly one non-null name, so the null-forgiving
            // `ImageEntry` is set whenever there is no CUE.
            return selected.CueEntry == null ? OpenImage(selected.ImageEntry!) : OpenCue(selected.CueEntry);
        }

        internal DiscProbeInfo ProbeDisc()
        {
            var selected = SelectDiscEntries();
            return selected.CueEntry == null
                ? ProbeImage(selected.ImageEntry!)
                : ProbeCue(selected.CueEntry);
        }

        /// <summary>
        /// Chooses in priority order: a single CUE sheet, otherwise a single .iso/.bin, otherwise
        /// it throws. The method never returns with both names null. Sorting the names only keeps
        /// the names listed in the error messages in a stable order.
        /// </summary>
        private (string? CueEntry, string? ImageEntry) SelectDiscEntries()
        {
            var cues = _entries.Keys
                .Where(key => key.EndsWith(".cue", StringComparison.OrdinalIgnoreCase))
                .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (cues.Count > 1)
            {
                throw new DiscImageException(
                    $"Archive '{_archivePath}' contains {cues.Count} CUE sheets " +
                    $"({string.Join(", ", cues.Take(5))}); open a single-disc archive or extract the set.");
            }
            // With one CUE present, any .bin or .iso entries are left for the CUE parser to
            // reference. A lone CUE therefore wins even beside several BIN files.
            if (cues.Count == 1) return (cues[0], null);

            var images = _entries.Keys
                .Where(key => key.EndsWith(".iso", StringComparison.OrdinalIgnoreCase) ||
                              key.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (images.Count > 1)
            {
                throw new DiscImageException(
                    $"Archive '{_archivePath}' contains multiple images " +
                    $"({string.Join(", ", images.Take(5))}); add a .cue or extract the set.");
            }

            if (images.Count == 1) return (null, images[0]);

            // Recognized but unsupported formats are reported by name, up to five, before falling
            // back to the generic "nothing found" error.
            var unsupported = _entries.Keys.Where(key => key.EndsWith(".chd", StringComparison.OrdinalIgnoreCase) ||
                                                         key.EndsWith(".cdi", StringComparison.OrdinalIgnoreCase) ||
                                                         key.EndsWith(".nrg", StringComparison.OrdinalIgnoreCase) ||
                                                         key.EndsWith(".mds", StringComparison.OrdinalIgnoreCase) ||
                                                         key.EndsWith(".mdx", StringComparison.OrdinalIgnoreCase) ||
                                                         key.EndsWith(".ccd", StringComparison.OrdinalIgnoreCase))
                                           .Take(5).ToList();
            if (unsupported.Count > 0)
            {
                throw new DiscImageException(
                    $"Archive '{_archivePath}' contains {string.Join(", ", unsupported)}. " +
                    "CHD, CDI, NRG, MDS/MDX, and CloneCD images must be extracted before opening; archive support covers ISO, BIN, and CUE+BIN.");
            }

            // An empty archive reaches this point with an empty entry list in the message.
            throw new DiscImageException(
                $"Archive '{_archivePath}' contains no .cue, .iso, or .bin disc image. " +
                $"Entries: {string.Join(", ", _entries.Keys.Take(8))}.");
        }

        private CueDiscImage OpenCue(string cueEntry)
        {
            // Entry lengths are passed as a callback, so the parser can size tracks without
            // decompressing their BIN files.
            var toc = VirtualCueParser.Parse(ReadCueText(cueEntry), cueEntry, GetEntryLength);
            // Each file request gets a new read-only MemoryStream over the cached array, so track
            // readers do not share a stream position.
            return CueDiscImage.OpenVirtual(toc, name => new MemoryStream(ReadEntryBytes(name), writable: false),
                $"{_archivePath}:{cueEntry}");
        }

        /// <summary>
        /// Builds the disc layout without decompressing whole BIN files, then decodes only logical
        /// sectors 0 and 1 for the game ID.
        /// </summary>
        private DiscProbeInfo ProbeCue(string cueEntry)
        {
            var toc = VirtualCueParser.Parse(ReadCueText(cueEntry), cueEntry, GetEntryLength);
            var disc = new List<(DiscTrack Track, CdTrack Cue)>(toc.Tracks.Count);
            const int logicalSectorSize = 2048;
            int discSectorCount = 0;
            foreach (var track in toc.Tracks)
            {
                // Tracks with no frames or no backing file cannot hold sectors and are skipped, so
                // they take no LBAs.
                if (track.Frames <= 0 || string.IsNullOrEmpty(track.FileName)) continue;
                // Audio tracks are always 2352-byte raw sectors. Data tracks use the size the
                // parser derived from the track mode.
                int sectorSize = track.TrackType == (int)CdRom.TRACK_TYPE.AUDIO ? 2352 : track.DataSize;
                if (sectorSize <= 0) continue;
                int payloadOffset = CueDiscImage.GetPayloadOffset(track);
                // Tracks get back-to-back LBAs starting at 0. For example, a 1000-frame data track
                // followed by a 300-frame audio track gives LBAs 0–999 and 1000–1299, so
                // discSectorCount ends at 1300.
                var sourceTrack = new DiscTrack(track.Number,
                    track.TrackType == (int)CdRom.TRACK_TYPE.AUDIO ? DiscTrackKind.Audio : DiscTrackKind.Data,
                    discSectorCount, track.Frames, sectorSize, payloadOffset);
                disc.Add((sourceTrack, track));
                discSectorCount += track.Frames;
            }

            if (disc.Count == 0) throw new DiscImageException("CUE sheet has no usable tracks.");

            // An all-audio disc has no 2048-byte user data to hash, so its ID is computed from the
            // track layout instead.
            if (disc.All(entry => entry.Track.IsAudio))
            {
                return new DiscProbeInfo(
                    discSectorCount,
                    GameId.ComputeFromTracks(disc.Select(entry => entry.Track).ToList()));
            }
            if (disc[0].Track.IsAudio)
            {
                throw new DiscImageException(
                    $"Sector 0 of CUE sheet '{cueEntry}' belongs to an audio track and has no 2048-byte user data.");
            }

            // With fewer than two sectors there is nothing to hash, and the probe reports an empty
            // ID.
            if (discSectorCount < 2)
                return new DiscProbeInfo(discSectorCount, string.Empty);

            const int needed = 2 * 2048;
            var buffer = new byte[needed];
            for (int lba = 0; lba < 2; lba++)
            {
                // Each of the two sectors may sit in a different track or file, so the containing
                // track is looked up per LBA.
                var located = disc.Find(entry => entry.Track.Contains(lba));
                var track = located.Track;
                var cue = located.Cue;
                string fileName = cue.FileName!;
                // Byte position inside the track's file. With FileOffset 0, StartLba 0, lba 1, a
                // 2352-byte sector and SubSize 0, this is 1 × 2352 = 2352.
                long sectorOffset = cue.FileOffset + (long)(lba - track.StartLba) *
                    (track.SectorSize + cue.SubSize);
                long fileLength = GetEntryLength(fileName);
                // The range is checked against the declared entry size before decompressing, so a
                // bad offset fails with a clear message rather than an end-of-stream error.
                if (sectorOffset < 0 || sectorOffset + track.SectorSize > fileLength)
                {
                    throw new DiscImageException(
                        $"Sector {lba} is outside CUE track {track.Number} in '{fileName}'.");
                }

                // Entry streams are read forward only, so each sector opens a fresh stream and
                // discards bytes up to the offset.
                using var stream = OpenEntry(fileName);
                SkipBytes(stream, sectorOffset);
                ReadSectorPayload(
                    stream,
                    track.SectorSize,
                    track.PayloadOffset,
                    buffer.AsSpan(lba * logicalSectorSize, logicalSectorSize));
            }
            return new DiscProbeInfo(discSectorCount, GameId.ComputeFromSectors(buffer));
        }

        /// <summary>
        /// Infers the sector format from the first 16 bytes and the entry length, then decodes
        /// sectors 0 and 1 from a second stream that starts again at the entry's first byte.
        /// </summary>
        private DiscProbeInfo ProbeImage(string entry)
        {
            long entryLength = GetEntryLength(entry);
            // A zero-length entry reports zero sectors instead of failing the sector-size checks
            // below.
            if (entryLength == 0) return new DiscProbeInfo(0, string.Empty);

            Span<byte> prefix = stackalloc byte[16];
            int bytesRead;
            using (var stream = OpenEntry(entry))
            {
                bytesRead = stream.ReadAtLeast(prefix, prefix.Length, throwOnEndOfStream: false);
            }

            bool usesIsoExtension = entry.EndsWith(".iso", StringComparison.OrdinalIgnoreCase);
            // A sync header marks raw sectors. For an .iso it also requires the length to be a
            // multiple of 2352. For example, a 6,144-byte .iso that starts with sync bytes is
            // still read as three 2048-byte sectors.
            bool rawSectors = bytesRead >= 12 && HasCdSyncHeader(prefix) &&
                              (!usesIsoExtension || entryLength % 2352 == 0);
            int sectorSize = rawSectors ? 2352 : 2048;
            int payloadOffset = 0;
            if (rawSectors)
                payloadOffset = bytesRead >= 16 && prefix[15] == 2 ? 24 : 16;

            // A .bin whose length is not a multiple of 2048 and has no sync header gets the
            // "neither" message. A raw .bin must divide evenly by 2352.
            if (entryLength <= 0 || entryLength % sectorSize != 0)
            {
                throw new DiscImageException(usesIsoExtension
                    ? $"Archive entry '{entry}' is {entryLength:N0} bytes, which is not a whole " +
                      $"number of 2048-byte sectors " +
                      $"(remainder {entryLength % 2048:N0})."
                    : rawSectors
                        ? $"Archive entry '{entry}' is {entryLength:N0} bytes, which is not a whole " +
                          $"number of 2352-byte raw sectors."
                        : $"Archive entry '{entry}' has neither a CD sync header nor 2048-byte sectors.");
            }

            // `checked` turns any sector count above int.MaxValue into an overflow exception
            // instead of a wrapped value.
            int sectorCount = checked((int)(entryLength / sectorSize));
            if (sectorCount < 2) return new DiscProbeInfo(sectorCount, string.Empty);

            using var payloads = OpenEntry(entry);
            return new DiscProbeInfo(
                sectorCount,
                ReadFirstSectors(payloads, sectorSize, payloadOffset));
        }

        /// <summary>
        /// Reads two consecutive sectors from the stream's current position and packs their
        /// 2048-byte payloads into one 4096-byte buffer for `GameId`.
        /// </summary>
        private static string ReadFirstSectors(Stream stream, int sectorSize, int payloadOffset)
        {
            const int needed = 2 * 2048;
            var result = new byte[needed];
            for (int sector = 0; sector < 2; sector++)
            {
                ReadSectorPayload(
                    stream,
                    sectorSize,
                    payloadOffset,
                    result.AsSpan(sector * 2048, 2048));
            }

            return GameId.ComputeFromSectors(result);
        }

        /// <summary>
        /// Consumes one whole stored sector from the stream, then copies its 2048 user-data bytes
        /// at payloadOffset. The 2352-byte scratch buffer holds the largest sector size used here.
        /// </summary>
        private static void ReadSectorPayload(
            Stream stream,
            int sectorSize,
            int payloadOffset,
            Span<byte> destination)
        {
            Span<byte> sector = stackalloc byte[2352];
            stream.ReadExactly(sector[..sectorSize]);
            // Checked after the read, so the stream has already advanced one full sector if this
            // throws.
            if (sectorSize - payloadOffset < 2048)
            {
                throw new DiscImageException(
                    $"A {sectorSize}-byte sector at payload offset {payloadOffset} " +
                    "does not hold 2048 bytes of user data.");
            }

            sector.Slice(payloadOffset, 2048).CopyTo(destination);
        }

        /// <summary>
        /// Advances a forward-only stream by reading and discarding data in 80 KiB chunks. A zero
        /// or negative count does nothing.
        /// </summary>
        private static void SkipBytes(Stream stream, long count)
        {
            if (count <= 0) return;

            var buffer = new byte[81920];
            long remaining = count;
            while (remaining > 0)
            {
                int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                // A zero-byte read means the entry ended early, and looping again would never
                // finish.
                if (read == 0)
                    throw new DiscImageException($"Archive entry ended before the CUE track offset ({count} bytes).");
                remaining -= read;
            }
        }

        private string ReadCueText(string cueEntry)
        {
            if (GetEntryLength(cueEntry) > MaxCueSheetBytes)
            {
                throw new DiscImageException(
                    $"CUE sheet '{cueEntry}' is larger than {MaxCueSheetBytes:N0} bytes; " +
                    "extract the disc set instead.");
            }
            // The raw bytes go through the shared cache, so the same entry is not decompressed
            // twice. The decoded text is not cached.
            return System.Text.Encoding.UTF8.GetString(ReadEntryBytes(cueEntry));
        }

        /// <summary>
        /// Decompresses the whole entry into memory. An .iso is routed through `OpenIso`. Otherwise
        /// a sync header selects raw BIN reading and a length divisible by 2048 selects cooked ISO
        /// reading.
        /// </summary>
        private IDiscSource OpenImage(string entry)
        {
            var data = ReadEntryBytes(entry);
            if (entry.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
                return OpenIso(data, entry);
            if (HasCdSyncHeader(data))
            {
                // `HasCdSyncHeader` only guarantees 12 bytes, so the length is checked again
                // before reading the mode byte.
                int mode = data.Length >= 16 && data[15] == 2 ? 2 : 1;
                int payload = mode == 2 ? 24 : 16;
                return new BinImage(new MemoryStream(data, writable: false),
                                    entry, 0, payloadOffset: payload);
            }
            if (data.Length % 2048 == 0)
                return new IsoImage(new MemoryStream(data, writable: false), entry);
            throw new DiscImageException(
                $"Archive entry '{entry}' has neither a CD sync header nor 2048-byte sectors.");
        }

        /// <summary>
        /// An .iso is treated as raw only when it both starts with a sync header and divides evenly
        /// into 2352-byte sectors, matching the rule `ProbeImage` applies.
        /// </summary>
        private static IDiscSource OpenIso(byte[] data, string entry)
        {
            if (data.Length % 2352 == 0 && HasCdSyncHeader(data))
            {
                int mode = data.Length >= 16 && data[15] == 2 ? 2 : 1;
                int payload = mode == 2 ? 24 : 16;
                return new BinImage(new MemoryStream(data, writable: false),
                                    entry, 0, payloadOffset: payload);
            }
            if (data.Length % 2048 == 0)
                return new IsoImage(new MemoryStream(data, writable: false), entry);
            throw new DiscImageException(
                $"Archive entry '{entry}' is {data.Length:N0} bytes, which is not a whole " +
                $"number of 2048-byte sectors (remainder {data.Length % 2048:N0}).");
        }

        private IArchiveEntry GetEntry(string name)
        {
            if (!_entries.TryGetValue(name, out var entry))
                throw new DiscImageException($"Archive '{_archivePath}' has no entry '{name}'.");
            return entry;
        }

        /// <summary>
        /// Every size query also enforces the encryption and size limits, so callers such as the
        /// CUE parser fail early on unusable entries.
        /// </summary>
        private long GetEntryLength(string name)
        {
            var entry = GetEntry(name);
            ValidateEntry(name, entry);
            return entry.Size;
        }

        private Stream OpenEntry(string name)
        {
            var entry = GetEntry(name);
            ValidateEntry(name, entry);
            return entry.OpenEntryStream();
        }

        /// <summary>
        /// Shared guard for every length lookup, stream open and full read. A negative declared
        /// size is rejected before it can reach array sizing.
        /// </summary>
        private static void ValidateEntry(string name, IArchiveEntry entry)
        {
            if (entry.IsEncrypted)
                throw new DiscImageException($"Archive entry '{name}' is encrypted; decrypt or extract the archive.");
            if (entry.Size < 0)
                throw new DiscImageException($"Archive entry '{name}' has an invalid size in the archive directory.");
            if (entry.Size > MaxEntryBytes)
            {
                throw new DiscImageException(
                    $"Archive entry '{name}' is {entry.Size:N0} bytes; the in-memory limit is " +
                    $"{MaxEntryBytes:N0}. Extract this image before opening it.");
            }
        }

        /// <summary>
        /// Returns the cached array when present. Otherwise it decompresses once and stores the
        /// result, and failures leave nothing in the cache.
        /// </summary>
        private byte[] ReadEntryBytes(string name)
        {
            if (_cache.TryGetValue(name, out var cached)) return cached;

            var entry = GetEntry(name);
            try
            {
                ValidateEntry(name, entry);
                using var stream = entry.OpenEntryStream();

                byte[] bytes;
                long declaredSize = entry.Size;
                // Zero or unknown sizes go to the growing-buffer path. Entries accepted by
                // `ValidateEntry` never exceed int.MaxValue, so the cast is in range.
                if (declaredSize > 0 && declaredSize <= int.MaxValue)
                    bytes = ReadDeclaredLength(stream, name, (int)entry.Size);
                else
                    bytes = ReadUnknownLength(stream, name);
                _cache[name] = bytes;
                return bytes;
            }
            catch (DiscImageException) { throw; }
            catch (OutOfMemoryException ex)
            {
                throw new DiscImageException(
                    $"Archive entry '{name}' could not be decompressed because there is not enough memory. " +
                    "Extract this image and open it directly.", ex);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                throw new DiscImageException($"Archive entry '{name}' could not be read: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Used when the directory gives no positive size. The running total still enforces
        /// `MaxEntryBytes`, because the declared size cannot be relied on here.
        /// </summary>
        private static byte[] ReadUnknownLength(Stream stream, string name)
        {
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            long totalRead = 0;
            int read;
            while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                totalRead += read;
                if (totalRead > MaxEntryBytes)
                {
                    throw new DiscImageException(
                        $"Archive entry '{name}' is larger than {MaxEntryBytes:N0} bytes; " +
                        "extract this image before opening it.");
                }
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }

        private static string NormalizeEntry(string key)
        {
            // Blank keys become empty strings, which the constructor skips.
            if (string.IsNullOrWhiteSpace(key)) return string.Empty;
            // Backslashes become forward slashes and leading slashes are stripped, so names
            // written either way map to one key.
            var normalized = key.Replace('\\', '/').Trim();
            while (normalized.StartsWith('/')) normalized = normalized[1..];
            return normalized;
        }

        /// <summary>
        /// Matches the 12-byte raw CD sector sync pattern: 0x00, ten 0xFF bytes, then 0x00.
        /// </summary>
        private static bool HasCdSyncHeader(ReadOnlySpan<byte> data) =>
            data.Length >= 12 && data[0] == 0x00 &&
            data[1] == 0xFF && data[2] == 0xFF && data[3] == 0xFF &&
            data[4] == 0xFF && data[5] == 0xFF && data[6] == 0xFF &&
            data[7] == 0xFF && data[8] == 0xFF && data[9] == 0xFF &&
            data[10] == 0xFF && data[11] == 0x00;

        public void Dispose()
        {
            // The archive is detached before disposal, so a second `Dispose` call finds null and
            // does nothing. Clearing the cache drops references to the decompressed arrays.
            var archive = _archive;
            _archive = null;
            _entries.Clear();
            _cache.Clear();
            archive?.Dispose();
        }
    }

    /// <summary>Owns an opened disc source together with its decompressed archive entries.</summary>
    private sealed class ArchiveDiscSource : IDiscSource
    {
        /// <summary>
        /// The disc reader built over cached entry bytes. All sector reads are forwarded to it
        /// unchanged.
        /// </summary>
        private readonly IDiscSource _inner;
        /// <summary>
        /// Owned here so the archive and its cache stay alive as long as the reader that depends on
        /// them.
        /// </summary>
        private readonly ArchiveFileSystem _files;

        internal ArchiveDiscSource(IDiscSource inner, ArchiveFileSystem files)
        {
            _inner = inner;
            _files = files;
        }
        public int SectorCount => _inner.SectorCount;
        public int SectorSize => _inner.SectorSize;
        public void ReadSector(int lba, Span<byte> destination) => _inner.ReadSector(lba, destination);

        public void Dispose()
        {
            // `finally` releases the archive and its cached bytes even when disposing the inner
            // reader throws.
            try { _inner.Dispose(); }
            finally { _files.Dispose(); }
        }
    }

    public static IDiscSource Open(string archivePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        if (!File.Exists(archivePath))
            throw new DiscImageException($"Disc archive '{archivePath}' does not exist.");
        try
        {
            // If anything fails before a wrapper is returned, the catch below disposes `files`. On
            // success the wrapper becomes its owner.
            var files = new ArchiveFileSystem(archivePath);
            try
            {
                var opened = files.OpenDisc();
                // Sources that implement `ITrackedDiscSource` get the tracked wrapper, so that
                // capability is kept after wrapping.
                return opened is ITrackedDiscSource tracked
                    ? new ArchiveTrackedDiscSource(opened, tracked, files)
                    : new ArchiveDiscSource(opened, files);
            }
            catch { files.Dispose(); throw; }
        }
        catch (OutOfMemoryException ex)
        {
            throw new DiscImageException(
                $"Archive '{archivePath}' could not be opened because there is not enough memory. " +
                "Extract the disc image and open it directly.", ex);
        }
    }

    /// <summary>
    /// Inspects a ZIP/7z disc archive, decompressing only enough
    /// entry bytes to reconstruct the first two logical sectors.
    /// </summary>
    public static DiscProbeInfo Probe(string archivePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        if (!File.Exists(archivePath))
            throw new DiscImageException($"Disc archive '{archivePath}' does not exist.");
        try
        {
            // `using` disposes the archive as soon as the probe returns, because no bytes are kept
            // for later reads.
            using var files = new ArchiveFileSystem(archivePath);
            return files.ProbeDisc();
        }
        catch (OutOfMemoryException ex)
        {
            throw new DiscImageException(
                $"Archive '{archivePath}' could not be inspected because there is not enough memory. " +
                "Extract the disc image and open it directly.", ex);
        }
    }
}
