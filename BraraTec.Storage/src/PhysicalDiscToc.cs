using BraraTec.Core;
using System;
using System.Collections.Generic;

namespace BraraTec.Storage;

/// <summary>
/// Parses the TOC Windows delivers from IOCTL_CDROM_READ_TOC and shapes the
/// result into the track model.
/// </summary>
/// <remarks>
/// Windows hands back a TOC preceded by a two-byte length, the first and last track numbers
/// and one eight-byte track descriptor per entry. Descriptors whose number lies outside the
/// first..last range describe the lead-out; the largest of their start addresses ends the
/// last track. When no usable lead-out is found, the caller's fallback is used instead.
/// Control bit 0x04 marks a track as data.
/// </remarks>
public static class PhysicalDiscToc
{
    public const int AudioSectorBytes = 2352;
    public const int DataSectorBytes = 2048;

    private const int TrackDescriptorBytes = 8;
    private const int HeaderBytes = 4;
    private const byte ControlDataTrack = 0x04;

    /// <summary>
    /// Parses a TOC buffer into tracks.
    /// </summary>
    /// <remarks>
    /// Reads only as far as the TOC's own declared length. Windows may leave the read buffer
    /// only partly written and still return success, so the bytes beyond that length can be
    /// stale and would otherwise surface as ghost tracks.
    /// </remarks>
    public static IReadOnlyList<DiscTrack> ParseWindowsToc(ReadOnlySpan<byte> buffer, int fallbackLeadOutLba = -1)
    {
        if (buffer.Length < HeaderBytes)
        {
            return Array.Empty<DiscTrack>();
        }

        // The first two header bytes are a big-endian length that counts the bytes after it, so
        // the end offset is that length plus 2. A value below 4 is treated as unusable and the
        // whole buffer is scanned. A value above the buffer length is clamped to it.
        var declared = ((buffer[0] << 8) | buffer[1]) + 2;
        int end = declared >= HeaderBytes ? Math.Min(declared, buffer.Length) : buffer.Length;
        byte firstTrack = buffer[2];
        byte lastTrack = buffer[3];

        var entries = new List<DiscTocEntry>();
        int leadOutLba = -1;

        for (int offset = HeaderBytes; offset + TrackDescriptorBytes <= end; offset += TrackDescriptorBytes)
        {
            byte control = buffer[offset + 1];
            byte number = buffer[offset + 2];
            // Bytes 5..7 of a descriptor hold minute, second and frame. A descriptor with
            // out-of-range seconds or frames is dropped entirely, even when it would have been the
            // lead-out.
            int startLba = MsfToLba(buffer[offset + 5], buffer[offset + 6], buffer[offset + 7]);
            if (startLba < 0)
            {
                continue;
            }

            if (number < firstTrack || number > lastTrack)
            {
                // Several out-of-range descriptors may appear. The largest start wins so the last
                // track is not cut short.
                leadOutLba = Math.Max(leadOutLba, startLba);
                continue;
            }

            entries.Add(new DiscTocEntry(
                number,
                IsAudio: (control & ControlDataTrack) == 0,
                StartLba: startLba));
        }

        // A lead-out of zero counts as missing. With the default fallback of -1, BuildTracks then
        // returns an empty list.
        if (leadOutLba <= 0)
        {
            leadOutLba = fallbackLeadOutLba;
        }
        return BuildTracks(entries, leadOutLba);
    }

    public static IReadOnlyList<DiscTrack> BuildTracks(IReadOnlyList<DiscTocEntry> entries, int leadOutLba)
    {
        ArgumentNullException.ThrowIfNull(entries);

        if (entries.Count == 0 || leadOutLba <= 0)
        {
            return Array.Empty<DiscTrack>();
        }

        var ordered = new List<DiscTocEntry>(entries.Count);
        var numbers = new HashSet<int>();
        foreach (var entry in entries)
        {
            // Numbers outside 1..99, negative starts and repeated numbers are dropped. For a
            // duplicate, the first occurrence is kept.
            if (entry.Number is < 1 or > 99 || entry.StartLba < 0 || !numbers.Add(entry.Number))
            {
                continue;
            }
            ordered.Add(entry);
        }
        // Tracks are ordered by start address, not by number. The tie-break on number keeps the
        // order stable when starts coincide.
        ordered.Sort(static (left, right) =>
        {
            int byStart = left.StartLba.CompareTo(right.StartLba);
            return byStart != 0 ? byStart : left.Number.CompareTo(right.Number);
        });

        var tracks = new List<DiscTrack>(ordered.Count);
        for (int i = 0; i < ordered.Count; i++)
        {
            int start = ordered[i].StartLba;
            // The length runs to the next track's start. For example, starts of 0 and 1200 give
            // track one 1200 sectors.
            int next = i + 1 < ordered.Count ? ordered[i + 1].StartLba : leadOutLba;
            // A track whose successor or the lead-out starts at or before it would get a zero or
            // negative length. Such a track is skipped rather than emitted.
            if (next <= start)
            {
                continue;
            }

            var entry = ordered[i];
            tracks.Add(new DiscTrack(
                entry.Number,
                entry.IsAudio ? DiscTrackKind.Audio : DiscTrackKind.Data,
                start,
                next - start,
                entry.IsAudio ? AudioSectorBytes : DataSectorBytes,
                PayloadOffset: 0));
        }
        return tracks;
    }

    /// <summary>
    /// Extends the last track over any sectors the drive read beyond the TOC's own lead-out.
    /// </summary>
    /// <remarks>
    /// A drive may report a lead-out that ends before the data it can actually return;
    /// trimming there would cut off the end of the filesystem even though the sectors are
    /// recorded. An audio track is never extended this way.
    /// </remarks>
    public static IReadOnlyList<DiscTrack> EnsureCoverage(IReadOnlyList<DiscTrack> tracks, int cookedSectorCount)
    {
        ArgumentNullException.ThrowIfNull(tracks);

        if (tracks.Count == 0 || cookedSectorCount <= 0)
        {
            return tracks;
        }

        var last = tracks[^1];
        // This only ever lengthens the track. When the readable count is at or below the current
        // end, or the last track is audio, the input list is returned unchanged.
        if (cookedSectorCount <= last.EndLba || last.IsAudio)
        {
            return tracks;
        }

        // The caller's list is copied, never mutated.
        var covered = new List<DiscTrack>(tracks);
        // For example, a track starting at 16 with 1000 sectors read gets a SectorCount of 984.
        covered[^1] = last with { SectorCount = cookedSectorCount - last.StartLba };
        return covered;
    }

    /// <summary>
    /// Converts a minute:second:frame address to a sector number.
    /// </summary>
    /// <remarks>
    /// MSF addresses include the two-second (150-frame) pregap, so 00:02:00 is sector zero.
    /// Returns -1 when the seconds exceed 59 or the frames exceed 74.
    /// </remarks>
    public static int MsfToLba(byte minute, byte second, byte frame)
    {
        if (second > 59 || frame > 74)
        {
            return -1;
        }
        // 00:02:00 gives (0*60+2)*75+0-150 = 0. 01:00:00 gives 4500-150 = 4350. Addresses below
        // 00:02:00 come out negative, and the TOC parser skips them.
        return (minute * 60 + second) * 75 + frame - 150;
    }
}
