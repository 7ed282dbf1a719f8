/*
 * Hashes a disc's data with CRC32, MD5 and SHA-1 and looks the digests up in a DAT. Verify hashes
 * each track separately when the source exposes tracks, and otherwise makes one pass over the
 * 2048-byte sector view. Each pass feeds the same bytes to all three hashes and hands the totals
 * to Match. Verify then folds the per-track results into one verdict for the disc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using BraraTec.Core;

namespace BraraTec.Storage;

/// <summary>DAT match summary for a whole disc, with one result per data track or the untracked image.</summary>
public sealed record DiscDatResult(
    bool KnownDump,
    string GameName,
    IReadOnlyList<DiscDatTrackResult> Tracks,
    int MatchedTracks);

/// <summary>Streams an entire prepared disc through CRC32/MD5/SHA-1 and matches the result against a DAT.</summary>
public static class DiscHealth
{
    public static DiscDatResult Verify(IDiscSource disc, RedumpDat dat)
    {
        ArgumentNullException.ThrowIfNull(disc);
        ArgumentNullException.ThrowIfNull(dat);
        var results = new List<DiscDatTrackResult>();
        if (disc is ITrackedDiscSource tracked)
        {
            // A sector size below 1 is raised to 1, so the buffer size and the chunk division in
            // HashTrack never become zero.
            foreach (var track in tracked.Tracks)
                results.Add(HashTrack(tracked, track.Number, track.StartLba,
                    track.SectorCount, Math.Max(1, track.SectorSize), dat));
        }
        else results.Add(HashUntracked(disc, dat));
        int matched = results.Count(result => result.Matched);
        // A source with no tracks gives no results, so it is never a known dump, and a single
        // unmatched track makes the whole disc unknown.
        bool knownDump = results.Count > 0 && matched == results.Count;
        string game = string.Empty;
        if (knownDump)
        {
            // The name survives only if every result names the same game, compared ordinally.
            // Tracks matching "A" and "A" give "A", while "A" and "B" reset it to empty and stop
            // the loop.
            foreach (var result in results)
            {
                if (game.Length == 0) game = result.Game;
                else if (!string.Equals(game, result.Game, StringComparison.Ordinal)) { game = string.Empty; break; }
            }
        }
        return new DiscDatResult(knownDump, game, results, matched);
    }

    private static DiscDatTrackResult HashTrack(
        ITrackedDiscSource disc, int trackNumber, int startLba, int sectorCount, int sectorSize, RedumpDat dat)
    {
        var buffer = new byte[sectorSize];
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        // The CRC state starts at all ones and is inverted when passed to Match, which is the
        // usual CRC-32 pre- and post-conditioning.
        uint crc = uint.MaxValue;
        long size = 0;
        // Sectors are grouped in blocks of about 64 KiB: 65536 / 2352 gives 27 and 65536 / 2048
        // gives 32. Each sector is still read and hashed one at a time, so the digests equal a
        // single sequential pass.
        int chunkSectors = Math.Max(1, 65536 / sectorSize);
        for (int sector = 0; sector < sectorCount; sector += chunkSectors)
        {
            int end = Math.Min(sectorCount, sector + chunkSectors);
            for (int offset = sector; offset < end; offset++)
            {
                int read = disc.ReadTrackSector(startLba + offset, buffer);
                // A sector that returns no data is skipped and adds nothing to the size, and a
                // count larger than the buffer is clipped to it.
                if (read <= 0) continue;
                var data = buffer.AsSpan(0, Math.Min(read, buffer.Length));
                crc = Crc32.Append(crc, data);
                md5.AppendData(data); sha1.AppendData(data); size += data.Length;
            }
        }
        return Match(trackNumber, size, ~crc, md5.GetHashAndReset(), sha1.GetHashAndReset(), dat);
    }

    private static DiscDatTrackResult HashUntracked(IDiscSource disc, RedumpDat dat)
    {
        var buffer = new byte[2048];
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        uint crc = uint.MaxValue;
        long size = 0;
        for (int sector = 0; sector < disc.SectorCount; sector++)
        {
            // Every sector counts as a full 2048 bytes, so the size is SectorCount × 2048, and the
            // image is reported as track 1.
            disc.ReadSector(sector, buffer);
            var data = buffer.AsSpan(0, Math.Min(2048, buffer.Length));
            crc = Crc32.Append(crc, data);
            md5.AppendData(data); sha1.AppendData(data); size += data.Length;
        }
        return Match(1, size, ~crc, md5.GetHashAndReset(), sha1.GetHashAndReset(), dat);
    }

    private static DiscDatTrackResult Match(
        int track, long size, uint crc, byte[] md5, byte[] sha1, RedumpDat dat)
    {
        string crcText = crc.ToString("X8", CultureInfo.InvariantCulture);
        string md5Text = Convert.ToHexString(md5);
        string sha1Text = Convert.ToHexString(sha1);
        // The first ROM in DAT order wins if its size equals the hashed size and all its listed
        // hashes agree. A hash the DAT leaves empty is not checked.
        foreach (var game in dat.Games) foreach (var rom in game.Roms)
        {
            if (rom.Size != size) continue;
            // The computed texts are uppercase hex and compared ordinally, so a DAT value must be
            // in that same form to count as equal.
            if (rom.Crc32.Length > 0 && !string.Equals(rom.Crc32, crcText, StringComparison.Ordinal)) continue;
            if (rom.Md5.Length > 0 && !string.Equals(rom.Md5, md5Text, StringComparison.Ordinal)) continue;
            if (rom.Sha1.Length > 0 && !string.Equals(rom.Sha1, sha1Text, StringComparison.Ordinal)) continue;
            return new DiscDatTrackResult(track, size, crcText, md5Text, sha1Text, true, game.Name, rom.Name);
        }
        return new DiscDatTrackResult(track, size, crcText, md5Text, sha1Text, false, string.Empty, string.Empty);
    }

    private static class Crc32
    {
        private static readonly uint[] Table = CreateTable();

        internal static uint Append(uint crc, ReadOnlySpan<byte> data)
        {
            // The low byte of the state XORed with the input byte picks a table entry, which is
            // combined with the state shifted right by eight.
            foreach (byte value in data) crc = Table[(crc ^ value) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        private static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < table.Length; i++)
            {
                uint crc = i;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                table[i] = crc;
            }
            return table;
        }
    }
}
